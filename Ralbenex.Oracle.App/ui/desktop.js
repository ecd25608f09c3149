'use strict';
// The page of Ralbenex Oracle. It talks to DesktopWindow only through chrome.webview: it sends
// {command, ...fields} objects (exactly the fields DesktopBridgePolicy wants) and renders the
// messages the app posts. It never changes its own address and fetches nothing.
(() => {
  const $ = id => document.getElementById(id);
  const web = window.chrome && window.chrome.webview;
  const send = (command, fields) => { if (web) web.postMessage(Object.assign({ command }, fields || {})); };
  const on = (id, fn, event) => $(id).addEventListener(event || 'click', fn);
  const text = (id, value) => { $(id).textContent = value == null ? '' : String(value); };
  const show = (id, visible) => { $(id).hidden = !visible; };
  const enable = (id, allowed) => { $(id).disabled = !allowed; };
  const value = (id, v) => { const e = $(id); if (document.activeElement !== e) e.value = String(v); };
  const checked = (id, v) => { const e = $(id); if (document.activeElement !== e) e.checked = !!v; };
  const make = (tag, content) => { const e = document.createElement(tag); if (content != null) e.textContent = content; return e; };
  const button = (label, fn, allowed = true) => { const b = make('button', label); b.type = 'button'; b.disabled = !allowed; b.addEventListener('click', fn); return b; };
  const yes = v => (v ? 'yes' : 'no');
  const when = ms => (ms ? new Date(ms).toLocaleString() : '');
  const keys = new Map();
  // A list is rebuilt only when its data changed and no field in it is being edited, so rows
  // survive the frequent state pushes.
  const list = (id, items, row) => {
    const box = $(id), key = JSON.stringify(items), active = document.activeElement;
    if (keys.get(id) === key || (box.contains(active) && active.tagName !== 'BUTTON')) return;
    keys.set(id, key); box.replaceChildren(...items.map(row));
  };
  let S = null, review = null, phone = null, rtc = null, consentAction = null, voicePointMode = false, prefsEdited = false;
  const chat = [];

  // ---- state ----
  function render(s) {
    const first = !S; S = s;
    const a = s.account, u = s.updates, idle = !s.active && !s.busy && !a.pendingSession;
    const controller = s.active && s.viewing && !s.hosting;
    const canAsk = controller && s.requestPending == null && s.accessProfile !== 'view-only';
    text('machine', s.machine); text('status', s.status); text('ownPin', s.ownPin);
    enable('disconnect', s.active || a.pendingSession);
    renderConsent(s);

    show('viewerSection', controller);
    if (!controller) $('frame').removeAttribute('src');
    text('viewerInfo', (s.sharedDisplayDescription || '') + ' · refresh ' + s.refreshMilliseconds + ' ms · ' + s.frameBytes + ' bytes' +
      (s.frameFresh ? '' : ' · waiting for a fresh frame') + (s.desktopPaused ? ' · remote desktop paused' : '') +
      (s.control ? ' · keyboard and mouse on: click the screen to use them' : ''));
    list('display', s.sharedDisplays || [], d => { const o = make('option', d.Label + ' (' + d.Width + ' × ' + d.Height + ')'); o.value = d.Id; return o; });
    value('display', s.displaySelection); value('quality', s.displayQuality); value('zoom', s.viewerZoom);
    text('fullscreen', s.viewerFullscreen ? 'Close full screen' : 'Full screen');
    enable('fullscreen', s.viewerFullscreen || s.frameAvailable);
    applyZoom();

    text('peer', s.active ? (s.peerName || '') + ' ' + (s.peerPin || '') : 'none');
    text('grants', (s.hosting ? 'Hosting' : s.active ? 'Controlling' : 'No session') + (s.active ? ' · viewing ' + yes(s.viewing) + ' · control ' + yes(s.control) +
      ' · voice ' + yes(s.voice) + ' · microphone ' + yes(s.microphone) + ' · clipboard ' + yes(s.clipboard) + ' · profile ' + (s.accessProfile || 'custom') +
      (s.unattendedSession ? ' · unattended' : '') + (s.requestPending ? ' · waiting for host: ' + s.requestPending : '') : ''));
    ['requestControl', 'requestPermission'].forEach(id => enable(id, canAsk));
    enable('requestPermissions', canAsk && !s.unattendedSession);
    enable('revokePermission', s.active); enable('revoke', s.active);
    enable('clipboardSend', controller && s.clipboard && s.clipboardAllowed && !s.clipboardBusy && s.requestPending == null);
    enable('clipboardReceive', !$('clipboardSend').disabled);
    text('clipboardStatus', s.clipboardStatus);
    text('fileStatus', s.fileStatus);
    text('preparedFile', s.preparedFile ? 'Ready to send: ' + s.preparedFile.name + ' (' + s.preparedFile.length + ' bytes)' : '');
    enable('sendFile', !s.fileBusy && (!s.active || s.filesAllowed));
    enable('sendPreparedFile', s.active && s.viewing && s.filesAllowed && !s.fileBusy && !!s.preparedFile);
    enable('clearPreparedFile', !!s.preparedFile); enable('cancelFile', s.fileBusy);
    show('pendingFile', !!s.pendingFile);
    if (s.pendingFile) text('pendingFileText', 'Offered file: ' + s.pendingFile.name + ' (' + s.pendingFile.length + ' bytes, SHA-256 ' + s.pendingFile.digest + ')');
    enable('chatSend', s.chatAvailable);
    renderChat();

    const langs = s.speechLanguages || [];
    list('voiceLanguage', langs, l => { const o = make('option', languageName(l)); o.value = languageId(l); return o; });
    text('voiceStatus', (s.voiceListening ? 'Listening → ' + (s.voiceTarget === 'local' ? 'this PC' : 'connected PC') : s.voiceCountdown > 0
      ? 'Select the target input field · ' + s.voiceCountdown + ' s' : 'Voice input off') + (langs.length ? '' : ' · no speech language installed') +
      ' · microphone chat ' + (s.microphoneSending ? 'sending' : s.microphone ? 'approved' : 'off') + (s.microphoneAvailable ? '' : ' · no microphone'));
    enable('voiceStart', !s.unattendedSession && langs.length > 0 && !s.voiceListening && !(s.voiceCountdown > 0));
    enable('voiceStop', s.voiceListening || s.voiceCountdown > 0);
    enable('microphoneStart', !s.hosting && s.microphone && s.microphoneAvailable && !s.microphoneSending);
    enable('microphoneStop', s.microphoneSending);

    list('devices', s.devices.map(d => [d, idle]), ([d, free]) => {
      const li = make('li', d.name + ' · '); li.append(make('span', d.pin), ' ', button('Forget', () => send('forgetDevice', { pin: d.pin }), free)); return li;
    });
    list('inviteDevice', s.devices, d => { const o = make('option', d.name); o.value = d.pin; return o; });
    enable('addDevice', idle); enable('saveGateway', idle);
    text('gatewayInfo', (s.gateway ? 'Gateway: ' + s.gateway : 'No gateway saved') + ' · owner credential ' + (s.hasOwnerCredential ? 'set' : 'not set') + (s.rememberedCredential ? ' (remembered)' : ''));
    if (s.gateway && !$('gatewayEndpoint').value) value('gatewayEndpoint', s.gateway);
    list('screens', s.localDisplays.map(d => [d, s.sharedDisplayIds.includes(d.id)]), ([d, shared]) => {
      const box = make('input'), label = make('label'); box.type = 'checkbox'; box.value = d.id; box.checked = shared;
      label.append(box, ' ' + d.label + ' (' + d.width + ' × ' + d.height + ')'); return label;
    });
    enable('setSharedDisplays', idle); enable('refreshDisplays', idle);
    enable('createInvitation', idle && s.hasOwnerCredential && !!s.gateway && s.sharedDisplayIds.length > 0 && s.devices.length > 0);
    text('invitationInfo', s.busy ? 'Creating invitation…' : s.invitation ? 'Invitation valid until ' + new Date(s.invitationExpires).toLocaleString() + '. Send it to the other device.' : '');
    show('invitationOut', !!s.invitation); if (s.invitation) $('invitationOut').value = s.invitation;
    if (s.active && review) { review = null; show('review', false); }
    enable('reviewInvitation', idle); enable('join', idle && !!review);

    text('accountStatus', a.status + (a.linked ? ' · ' + a.email + ' · link valid until ' + when(a.linkExpires) : '') + (a.linked && a.accepting ? ' · accepting requests' : ''));
    show('accountLink', !!a.linkCode); text('linkCode', (a.linkCode || '') + (a.linkExpiresAt ? ' (until ' + when(a.linkExpiresAt) + ')' : ''));
    enable('linkAccount', idle && !a.linked && !a.busy); enable('unlinkAccount', idle && a.linked && !a.busy);
    enable('resumeAccountRequests', idle && a.linked); enable('openSharePortal', a.linked);
    show('ownNickname', a.linked && a.canEditNickname); value('ownNicknameText', a.nickname || a.originalName);
    enable('saveOwnNickname', !a.nicknameSaving);
    const unattended = a.unattended;
    list('accountDevices', a.devices.map(d => [d.name, d.nickname, d.pin, d.platform, d.available, d.accessProfile, d.canEditNickname, d.browserHosting,
      d.unattendedAccepting, idle && a.linked && !a.connectionBusy, idle && a.linked && !a.busy, a.nicknameSaving, s.sharedDisplayIds.length > 0]), deviceRow);
    text('unattendedStatus', unattended.status + ' · enrolled ' + yes(unattended.enrolled) + (unattended.enrolled ? ' · active ' + yes(unattended.active) + ' · paused ' + yes(unattended.paused) +
      ' · approval ' + (unattended.approvalState || 'none') + ' · controller ' + (unattended.controller || '') + ' · until ' + when(unattended.expiresAt) : ''));
    enable('reviewUnattended', unattended.approvalState === 'pending');
    enable('resumeUnattended', idle && a.linked && unattended.enrolled && !unattended.pending && !a.busy);
    enable('revokeUnattended', idle && unattended.enrolled);
    list('policies', unattended.policies.map(p => [p, idle && a.linked]), ([p, free]) => {
      const d = a.devices.find(x => x.pin === p.host), li = make('li', 'Trusted access to ' + (d ? d.nickname || d.name : p.host) + ' · ' +
        (p.enabled ? 'enabled' : 'disabled') + ' · control ' + yes(p.control) + ' · clipboard ' + yes(p.clipboard) + ' · files ' + yes(p.files) + ' · until ' + when(p.expiresAt) + ' ');
      li.append(button('Connect, view only', () => send('connectUnattended', { pin: p.host, control: false }), free && p.enabled),
        button('Connect with control', () => send('connectUnattended', { pin: p.host, control: true }), free && p.enabled && p.control));
      return li;
    });

    text('updateStatus', 'Version ' + u.currentVersion + ' · ' + u.status + (u.available ? ' · available: ' + u.available + (u.availablePublisherSigned ? ' (signed)' : ' (unsigned preview)') : '') + (u.downloaded ? ' · downloaded' : ''));
    enable('checkUpdates', !u.busy); enable('downloadUpdate', u.canDownload); enable('installUpdate', u.canInstall);
    if (!$('updatePrefs').contains(document.activeElement) && !prefsEdited) { $('updateChecks').checked = u.automaticChecks; $('updateMode').value = String(u.mode); }
    list('releases', u.releases, r => make('li', r.version + ' · ' + r.title + (r.publisherSigned ? ' · signed' : '') + ' · ' + when(r.publishedAt) + ' · ' + (r.notes || []).join(' ')));

    checked('closeToTray', s.closeToTray);
    const w = s.windowsSession;
    text('windowsSession', 'Windows session: ' + w.state + (w.notificationsAvailable ? '' : ' (notifications unavailable)') + ' · ' + w.componentStatus);
    list('activity', s.activity, line => make('li', line));
    if (first) restoreAppearance();
  }

  function deviceRow([name, nickname, pin, platform, available, profile, canEdit, browserHosting, unattended, free, accountFree, saving, screens]) {
    const li = make('li', (nickname || name) + (nickname ? ' (' + name + ')' : '') + ' · ' + platform + ' · ' + (available ? 'available' : 'not available') +
      (browserHosting ? ' · sharing its screen' : '') + (unattended ? ' · accepts trusted access' : '') + ' · ' + pin.slice(0, 16) + '… ');
    li.append(button(platform === 'android' ? 'View phone' : 'Connect', () => send('connectAccountDevice', { pin }), free && available));
    const select = make('select');
    ['view-only', 'attended-full', 'unattended-full'].forEach(p => { const o = make('option', p); o.selected = p === profile; select.append(o); });
    li.append(' Profile ', select, button('Save', () => send('saveDeviceAccessProfile', { pin, profile: select.value }), accountFree));
    if (canEdit) {
      const input = make('input'); input.maxLength = 48; input.value = nickname || ''; input.placeholder = 'Nickname';
      li.append(' ', input, button('Rename', () => send('setDeviceNickname', { pin, nickname: input.value }), !saving));
    }
    if (platform === 'windows') li.append(' ', button('Trust this PC as controller', () => send('enrollUnattended', { pin }), accountFree && screens));
    return li;
  }

  function renderConsent(s) {
    show('consent', !!s.pendingId);
    if (!s.pendingId) return;
    const scope = s.pendingScope, multi = scope === 'checklist' || scope === 'full', who = s.peerName || s.peerPin || 'The connected device';
    text('consentText', who + (scope === 'view' ? ' asks to view this PC\'s shared screens.' : scope === 'full' ? ' asks for full access. Choose each permission to grant.'
      : multi ? ' asks for these permissions. Choose which to grant.' : ' asks for ' + scope + ' permission.'));
    show('consentAllow', !multi); show('consentApprove', multi);
    const names = { 1: 'keyboard and mouse control', 2: 'voice input', 4: 'microphone voice chat', 8: 'clipboard text' };
    list('consentChecks', multi ? [1, 2, 4, 8].filter(bit => s.pendingMask & bit).map(bit => [bit, s.pendingId]) : [], ([bit]) => {
      const box = make('input'), label = make('label'); box.type = 'checkbox'; box.value = bit; label.append(box, ' ' + names[bit]); return label;
    });
  }
  on('consentAllow', () => send('decide', { id: S.pendingId, allow: true }));
  on('consentApprove', () => send('decideChecklist', { id: S.pendingId, mask: sumChecked('consentChecks') }));
  on('consentDeny', () => (S.pendingScope === 'checklist' ? send('decideChecklist', { id: S.pendingId, mask: 0 }) : send('decide', { id: S.pendingId, allow: false })));
  const sumChecked = id => [...$(id).querySelectorAll('input:checked')].reduce((sum, box) => sum | parseInt(box.value, 10), 0);

  // ---- controls ----
  on('stop', () => send('stop'));
  on('disconnect', () => send('disconnect'));
  on('errorClose', () => show('error', false));
  on('display', () => send('selectDisplay', { id: parseInt($('display').value, 10) }), 'change');
  on('quality', () => send('setDisplayQuality', { quality: parseInt($('quality').value, 10) }), 'change');
  on('zoom', () => send('setViewerZoom', { percent: parseInt($('zoom').value, 10) }), 'change');
  on('fullscreen', () => send('setViewerFullscreen', { enabled: !S.viewerFullscreen }));
  on('voicePoint', () => { voicePointMode = true; notice('Click the remote screen where spoken clicks should land.'); });
  on('requestControl', () => send('requestControl'));
  on('requestPermission', () => send('requestPermission', { scope: $('permScope').value }));
  on('revokePermission', () => send('revokePermission', { scope: $('permScope').value }));
  on('revoke', () => send('revoke'));
  on('requestPermissions', () => send('requestPermissions', { mask: sumChecked('controllerMask') }));
  on('clipboardSend', () => send('clipboardSend'));
  on('clipboardReceive', () => send('clipboardReceive'));
  on('sendFile', () => send('sendFile'));
  on('sendPreparedFile', () => send('sendPreparedFile'));
  on('clearPreparedFile', () => send('clearPreparedFile'));
  on('cancelFile', () => send('cancelFile'));
  on('acceptFile', () => send('receiveFile', { id: S.pendingFile.id, accept: true }));
  on('declineFile', () => send('receiveFile', { id: S.pendingFile.id, accept: false }));
  on('chatSend', () => { send('sendSessionChat', { epoch: S.chatEpoch, text: $('chatText').value }); $('chatText').value = ''; });
  on('chatText', e => { if (e.key === 'Enter') $('chatSend').click(); }, 'keydown');
  on('voiceStart', () => ask('Voice input listens to this PC\'s microphone and types or clicks what you say' +
    ($('voiceTarget').value === 'remote' ? ' on the connected PC.' : ' in the local app you select within 10 seconds.') + ' Stop it at any time with Ctrl + Shift + F10.',
  'voiceStart', { target: $('voiceTarget').value, mode: $('voiceMode').value, language: $('voiceLanguage').value }));
  on('voiceStop', () => send('voiceStop'));
  on('microphoneStart', () => ask('Microphone voice chat sends this PC\'s microphone sound to the host\'s speakers until you stop it (Ctrl + Shift + F10).', 'microphoneStart', {}));
  on('microphoneStop', () => send('microphoneStop'));
  on('consentDialogYes', () => { const c = consentAction; consentAction = null; show('consentDialog', false); if (c) send(c.command, Object.assign(c.fields, { consent: true })); });
  on('consentDialogNo', () => { consentAction = null; show('consentDialog', false); });
  function ask(message, command, fields) { consentAction = { command, fields }; text('consentDialogText', message); show('consentDialog', true); $('consentDialogNo').focus(); }
  on('addDevice', () => send('addDevice', { name: $('deviceName').value, pin: $('devicePin').value, verified: $('deviceVerified').checked }));
  on('saveGateway', () => send('saveGateway', { endpoint: $('gatewayEndpoint').value, credential: $('gatewayCredential').value, remember: $('gatewayRemember').checked, keepExisting: $('gatewayKeep').checked }));
  on('checkGateway', () => { text('gatewayProbe', ''); send('checkGateway', { endpoint: $('gatewayEndpoint').value }); });
  on('setSharedDisplays', () => send('setSharedDisplays', { ids: [...$('screens').querySelectorAll('input:checked')].map(box => box.value) }));
  on('refreshDisplays', () => send('refreshDisplays'));
  on('createInvitation', () => send('createInvitation', { pin: $('inviteDevice').value }));
  on('reviewInvitation', () => send('reviewInvitation', { invitation: $('invitationIn').value.trim() }));
  on('join', () => send('join', { verified: $('reviewVerified').checked, hostPin: review.hostPin }));
  ['linkAccount', 'refreshAccount', 'resumeAccountRequests', 'unlinkAccount', 'reviewUnattended', 'resumeUnattended', 'revokeUnattended',
    'openPortal', 'openSharePortal', 'openJoinPortal', 'openFeedback', 'openAdministration', 'checkUpdates', 'downloadUpdate', 'installUpdate', 'exitApplication']
    .forEach(command => on(command, () => send(command)));
  on('checkIntegrations', () => { text('integrations', 'Checking…'); send('checkIntegrations'); });
  on('saveOwnNickname', () => send('setDeviceNickname', { pin: S.ownPin, nickname: $('ownNicknameText').value }));
  on('updatePrefs', () => { prefsEdited = true; }, 'change');
  on('saveUpdatePreferences', () => { prefsEdited = false; send('saveUpdatePreferences', { checks: $('updateChecks').checked, mode: parseInt($('updateMode').value, 10) }); });
  on('closeToTray', () => send('setCloseToTray', { enabled: $('closeToTray').checked }), 'change');
  on('phoneStop', () => { if (phone && phone.sessionId) { if (phone.waiting) phone.stopping = true; else phoneRequest('stop', { id: phone.sessionId }); } });
  on('phoneClose', () => { if (phone) send('closeBrowserViewer', { token: phone.token }); });

  // The page owns the theme; the app only recolours its native bars to match.
  function applyAppearance(save) {
    const appearance = $('appearance').value, palette = $('palette').value;
    document.body.className = 'theme-' + appearance + ' palette-' + palette;
    if (save) { try { localStorage.setItem('appearance', JSON.stringify([appearance, palette])); } catch (e) { /* storage unavailable */ } }
    send('setViewerAppearance', { appearance, palette });
  }
  function restoreAppearance() {
    let saved = null;
    try { saved = JSON.parse(localStorage.getItem('appearance')); } catch (e) { /* none saved */ }
    if (!Array.isArray(saved)) return;
    $('appearance').value = saved[0]; $('palette').value = saved[1]; applyAppearance(false);
  }
  on('appearance', () => applyAppearance(true), 'change');
  on('palette', () => applyAppearance(true), 'change');

  // ---- viewer: pointer, keys, wheel and text ----
  const box = $('viewerBox'), img = $('frame');
  const canInput = () => S && S.active && S.viewing && S.control && !S.hosting && S.requestPending == null && S.frameFresh;
  const input = (action, a, b) => send('input', { action, a, b });
  const point = e => {
    const r = img.getBoundingClientRect(), c = v => Math.max(0, Math.min(65535, Math.round(v * 65535)));
    return [c((e.clientX - r.left) / r.width), c((e.clientY - r.top) / r.height)];
  };
  function applyZoom() {
    const zoom = S ? S.viewerZoom : 0;
    img.classList.toggle('fit', !zoom);
    img.style.width = zoom && img.naturalWidth ? Math.round(img.naturalWidth * zoom / 100) + 'px' : '';
  }
  img.addEventListener('load', applyZoom);
  let lastMove = 0;
  img.addEventListener('mousedown', e => {
    e.preventDefault(); box.focus({ preventScroll: true });
    const [a, b] = point(e);
    if (voicePointMode) { voicePointMode = false; show('notice', false); send('voicePointer', { a, b }); return; }
    if (canInput() && (e.button === 0 || e.button === 2)) input(e.button === 0 ? 2 : 4, a, b);
  });
  img.addEventListener('mouseup', e => { const [a, b] = point(e); if (canInput() && (e.button === 0 || e.button === 2)) input(e.button === 0 ? 3 : 5, a, b); });
  img.addEventListener('mousemove', e => {
    const now = performance.now();
    if (!canInput() || now - lastMove < 30) return;
    lastMove = now; const [a, b] = point(e); input(1, a, b);
  });
  box.addEventListener('wheel', e => {
    if (!canInput()) return;
    e.preventDefault();
    const steps = Math.max(1, Math.min(10, Math.round(Math.abs(e.deltaY) / 100)));
    input(8, e.deltaY < 0 ? steps * 120 : -steps * 120, 0);
  }, { passive: false });
  box.addEventListener('contextmenu', e => e.preventDefault());
  box.addEventListener('focus', () => send('focus', { focused: true }));
  box.addEventListener('blur', () => { pressed.clear(); send('release'); });
  window.addEventListener('focus', () => { if (document.activeElement === box) send('focus', { focused: true }); });
  const VK = { Backspace: 8, Tab: 9, Enter: 13, NumpadEnter: 13, ShiftLeft: 16, ShiftRight: 16, ControlLeft: 17, ControlRight: 17, AltLeft: 18, AltRight: 18,
    Space: 32, PageUp: 33, PageDown: 34, End: 35, Home: 36, ArrowLeft: 37, ArrowUp: 38, ArrowRight: 39, ArrowDown: 40, Delete: 46, Semicolon: 186, Equal: 187,
    Comma: 188, Minus: 189, Period: 190, Slash: 191, Backquote: 192, BracketLeft: 219, Backslash: 220, BracketRight: 221, Quote: 222 };
  const vk = code => VK[code] || (/^Key[A-Z]$/.test(code) ? code.charCodeAt(3) : /^Digit\d$/.test(code) ? code.charCodeAt(5) : 0);
  const pressed = new Set();
  box.addEventListener('keydown', e => {
    if (!canInput()) return;
    e.preventDefault();
    const code = e.key.length === 1 ? e.key.charCodeAt(0) : 0;
    // Plain typed characters travel as text; shortcuts and editing keys as virtual keys.
    if (code >= 0x20 && code <= 0xfffd && !e.ctrlKey && !e.altKey && !e.metaKey) { input(9, code, 0); return; }
    const key = vk(e.code);
    if (key) { pressed.add(e.code); input(6, key, 0); }
  });
  box.addEventListener('keyup', e => { if (pressed.delete(e.code) && canInput()) { e.preventDefault(); input(7, vk(e.code), 0); } });

  // ---- chat ----
  function renderChat() {
    list('chatLog', chat.filter(m => S && m.epoch === S.chatEpoch), m => make('li', m.notice ? '· ' + m.text : (m.outgoing ? 'You: ' : 'Them: ') + m.text));
  }
  const addChat = m => { chat.push(m); if (chat.length > 200) chat.shift(); renderChat(); };

  // ---- phone viewer (browser-viewer-*): configuration, one request for the pinned phone, then reads ----
  function phoneRequest(action, payload) { phone.waiting = action; send('browserViewerRequest', { token: phone.token, id: ++phone.next, action, payload }); }
  function phoneResult(m) {
    if (!phone || m.token !== phone.token || m.id !== phone.next) return;
    const action = phone.waiting, r = m.result;
    phone.waiting = null;
    const failed = !m.ok || (r && r.code && r.message && !r.id && action !== 'read');
    text('phoneStatus', failed ? 'The phone ' + action + ' failed' + (r && r.message ? ': ' + r.message : '.') : action === 'read' ? 'Viewing the phone screen.' : 'Phone ' + action + ' done.');
    const pic = r && typeof r.image === 'string' && /^image\/(png|jpeg)$/.test(r.type) ? 'data:' + r.type + ';base64,' + r.image : null;
    show('phoneFrame', !!pic); if (pic) $('phoneFrame').src = pic;
    text('phoneResult', pic ? '' : JSON.stringify(r, null, 1).slice(0, 4000));
    // A stop asked for while a read was in flight goes out as soon as that read is answered.
    if (phone.stopping && action !== 'stop') { phone.stopping = false; phoneRequest('stop', { id: phone.sessionId }); return; }
    if (failed) return;
    if (action === 'configuration') phoneRequest('request', { host: phone.device.fingerprint });
    else if (action === 'request' && r.id) {
      phone.sessionId = r.id;
      phone.timer = setInterval(() => { if (phone && !phone.waiting) phoneRequest('read', { id: phone.sessionId }); }, 1000);
    }
  }
  function phoneClosed(token) {
    if (!phone || (token && token !== phone.token)) return;
    clearInterval(phone.timer); phone = null; show('phoneViewer', false);
  }

  // ---- browser host: answer the remote browser's WebRTC offer and relay the data channel ----
  function remote(packet) {
    const ch = rtc && rtc.channel;
    if (!ch || ch.readyState !== 'open') return false;
    const data = JSON.stringify(packet);
    if (data.length <= 65536) { ch.send(data); return true; }
    // Large frames go in parts: the remote joins the data strings and parses the result.
    const count = Math.ceil(data.length / 60000);
    for (let i = 0; i < count; i++) ch.send(JSON.stringify({ type: 'frame-part', id: packet.id, index: i, count, data: data.slice(i * 60000, (i + 1) * 60000) }));
    return true;
  }
  function browserClose(tell, r = rtc) {
    if (!r || r !== rtc) return;
    rtc = null; text('browserHost', 'Browser session closed.');
    try { r.pc.close(); } catch (e) { /* already closed */ }
    if (tell) send('browserEvent', { id: r.id, kind: 'closed', value: '' });
  }
  async function browserStart(m) {
    browserClose(false);
    const pc = new RTCPeerConnection({ iceServers: m.iceServers || [] }), r = rtc = { id: m.id, pc, channel: null, json: false };
    text('browserHost', 'Browser session: connecting…');
    pc.ondatachannel = e => {
      r.channel = e.channel;
      e.channel.onopen = () => text('browserHost', 'Browser session: connected.');
      e.channel.onmessage = ev => { if (rtc === r && typeof ev.data === 'string' && ev.data.length <= 16384) send('browserEvent', { id: r.id, kind: 'packet', value: ev.data }); };
      e.channel.onclose = () => browserClose(true, r);
    };
    pc.onconnectionstatechange = () => { if (pc.connectionState === 'failed') browserClose(true, r); };
    let offer = { type: 'offer', sdp: m.offer };
    try { const parsed = JSON.parse(m.offer); if (parsed && parsed.sdp) { offer = parsed; r.json = true; } } catch (e) { /* plain SDP */ }
    try {
      await pc.setRemoteDescription(offer);
      await pc.setLocalDescription(await pc.createAnswer());
      // There are no candidate messages, so the answer waits for ICE gathering to finish.
      await new Promise(done => {
        if (pc.iceGatheringState === 'complete') return done();
        pc.addEventListener('icegatheringstatechange', () => { if (pc.iceGatheringState === 'complete') done(); });
        setTimeout(done, 10000);
      });
      if (rtc !== r) return;
      const sdp = pc.localDescription.sdp;
      send('browserEvent', { id: r.id, kind: 'answer', value: r.json ? JSON.stringify({ type: 'answer', sdp }) : sdp });
    } catch (e) { browserClose(true, r); }
  }

  // ---- messages from the app ----
  let noticeTimer = 0;
  function notice(message) { text('notice', message); show('notice', true); clearTimeout(noticeTimer); noticeTimer = setTimeout(() => show('notice', false), 8000); }
  const languageId = l => (typeof l === 'string' ? l : l.Id || l.Culture || l.Name || '');
  const languageName = l => (typeof l === 'string' ? l : l.Name || l.DisplayName || languageId(l));
  const handlers = {
    'state': render,
    'frame': m => { if (S && m.displayEpoch === S.displayEpoch && !$('viewerSection').hidden) img.src = 'data:image/jpeg;base64,' + m.jpeg; },
    // A refused command leaves the page showing the saved state again, not the refused choice.
    'error': m => { text('errorText', m.message); show('error', true); keys.clear(); if (S) render(S); },
    'complete': m => {
      if (m.operation === 'enroll') { $('deviceName').value = ''; $('devicePin').value = ''; $('deviceVerified').checked = false; notice('Trusted device saved.'); }
      if (m.operation === 'gateway') { $('gatewayCredential').value = ''; notice('Gateway settings saved.'); }
    },
    'review': m => {
      review = m; show('review', true); $('reviewVerified').checked = false; enable('join', true);
      text('reviewPin', m.hostPin); text('reviewInfo', 'Gateway ' + m.endpoint + ' · valid until ' + new Date(m.expires).toLocaleString());
    },
    'session-chat-message': m => addChat(m),
    'session-chat-notice': m => addChat({ epoch: m.epoch, text: m.text, notice: true }),
    'device-nickname-result': m => text('nicknameResult', m.ok ? (m.nickname ? 'Nickname saved: ' + m.nickname : 'Nickname cleared.') : 'The nickname could not be saved. Use up to 48 plain characters.'),
    'show-otp': m => { show('accountLink', true); text('linkCode', m.value); },
    'integrations': m => text('integrations', m.ok || m.available ? 'Integrations are healthy.' : 'Integrations are unavailable.'),
    'gateway-probe': m => text('gatewayProbe', m.message || (m.ok ? 'The gateway is reachable.' : 'The gateway did not answer.')),
    'voice-phrase': m => { const li = make('li', (m.kind || '') + ': ' + (m.typed || m.text || '')); $('voicePhrases').prepend(li); },
    'browser-viewer-start': m => {
      phoneClosed(); phone = { token: m.token, device: m.device, next: 0, sessionId: null, timer: 0, waiting: null };
      show('phoneViewer', true); show('phoneFrame', false); text('phoneName', m.device.nickname || m.device.name); text('phoneResult', '');
      phoneRequest('configuration', {});
    },
    'browser-viewer-result': phoneResult,
    'browser-viewer-closed': m => phoneClosed(m.token),
    'browser-start': m => { browserStart(m); },
    'browser-status': m => remote(m.packet),
    'browser-clipboard': m => remote(m.packet),
    'browser-frame': m => { if (rtc && rtc.channel && rtc.channel.bufferedAmount < 4000000) remote({ type: 'frame', id: m.id, epoch: m.epoch, captureMs: m.captureMs, hostPathMs: m.hostPathMs, jpeg: m.jpeg }); },
    'browser-chat': m => {
      const ok = remote(m.packet);
      if (m.packet.type === 'chat' && rtc) send('browserEvent', { id: rtc.id, kind: 'chat-send', value: JSON.stringify({ sessionId: m.packet.sessionId, ok, sequence: m.packet.sequence }) });
    },
    'browser-stop': () => browserClose(false),
  };
  handlers.integrationHealth = handlers.integrations;
  handlers.gatewayHealth = handlers['gateway-probe'];
  if (web) {
    web.addEventListener('message', e => { const m = e.data; const h = m && typeof m === 'object' && handlers[m.type]; if (h) h(m); });
    send('ready');
  }
})();
