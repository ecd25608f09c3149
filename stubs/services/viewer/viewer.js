// Stands in for the remote web browser of the "share this PC's screen to a web browser" job: a person's browser that
// views and controls an Oracle host through the account. It makes a real WebRTC offer with one data channel, signs it
// with a browser key (RSA-3072, WebCrypto) as NativeAccountClient.BrowserHost checks it, posts it to the stand-in
// account's offer mailbox (POST /v1/browser/offers, owner key), polls for the host's answer, then speaks the packets
// SessionBroker.BrowserPacket reads: ready, chat-ready, poll, control, input, chat, stop. Frames come back as
// {type:"frame",id,epoch,jpeg,...}, split by the host page into {type:"frame-part",id,index,count,data} when large.
'use strict';
(() => {
  const $ = id => document.getElementById(id);
  let key = '', offerId = null, pc = null, channel = null, status = null, frame = null, parts = null, poller = 0, sequence = 0, chatSequence = 0;
  const hex = bytes => Array.from(bytes, b => b.toString(16).padStart(2, '0')).join('');
  const base64 = buffer => btoa(String.fromCharCode(...new Uint8Array(buffer)));
  const state = text => { $('state').textContent = text; };
  const line = text => { const li = document.createElement('li'); li.textContent = text; $('chat').append(li); };
  const send = packet => { if (channel && channel.readyState === 'open') channel.send(JSON.stringify(packet)); };

  // The signed text is the host's re-serialization (JavaScriptSerializer): controls, quotes, backslashes and ' < > &
  // (and U+0085, U+2028, U+2029) are escaped, everything else stays as it is.
  function serialize(values) {
    return '[' + values.map(v => typeof v !== 'string' ? String(v) : '"' + v.replace(/[\u0000-\u001f"\\'<>&\u0085\u2028\u2029]/g, c =>
      ({ '"': '\\"', '\\': '\\\\', '\b': '\\b', '\f': '\\f', '\n': '\\n', '\r': '\\r', '\t': '\\t' })[c] || '\\u' + c.charCodeAt(0).toString(16).padStart(4, '0')) + '"').join(',') + ']';
  }

  async function api(method, path, body) {
    const headers = { Authorization: 'Bearer ' + key };
    if (body) headers['Content-Type'] = 'application/json';
    const response = await fetch(path, { method, headers, body: body ? JSON.stringify(body) : undefined, cache: 'no-store' });
    const result = await response.json().catch(() => ({}));
    if (!response.ok) throw Object.assign(new Error(result.error || 'HTTP ' + response.status), { status: response.status });
    return result;
  }

  async function listHosts() {
    key = $('key').value.trim().toLowerCase();
    const hosts = await api('GET', '/v1/browser/hosts');
    $('host').replaceChildren(...hosts.hosts.map(h => Object.assign(document.createElement('option'), { value: h.fingerprint, textContent: h.name + ' · ' + h.fingerprint.slice(0, 16) + '…' })));
    state(hosts.hosts.length ? 'Choose a host and connect.' : 'No Oracle host is linked and online (it must be receiving sessions).');
  }

  async function connect() {
    const host = $('host').value;
    if (!host) return state('Choose a host first.');
    close(false);
    state('Making the offer…');
    const keys = await crypto.subtle.generateKey({ name: 'RSASSA-PKCS1-v1_5', modulusLength: 3072, publicExponent: new Uint8Array([1, 0, 1]), hash: 'SHA-256' }, false, ['sign', 'verify']);
    const spki = base64(await crypto.subtle.exportKey('spki', keys.publicKey));
    const peer = pc = new RTCPeerConnection({ iceServers: [] });
    open(peer, peer.createDataChannel('oracle', { ordered: true }));
    await peer.setLocalDescription(await peer.createOffer());
    // The mailbox carries no candidate messages: the offer waits until gathering is complete.
    await new Promise(done => {
      if (peer.iceGatheringState === 'complete') return done();
      peer.addEventListener('icegatheringstatechange', () => { if (peer.iceGatheringState === 'complete') done(); });
      setTimeout(done, 10000);
    });
    const offer = peer.localDescription.sdp, requestId = hex(crypto.getRandomValues(new Uint8Array(32)));
    const text = serialize(['Ralbenex Oracle browser offer v1', requestId, host, spki, offer, true]);
    const offerSignature = base64(await crypto.subtle.sign('RSASSA-PKCS1-v1_5', keys.privateKey, new TextEncoder().encode(text)));
    const posted = await api('POST', '/v1/browser/offers', { host, requestId, spki, offer, offerSignature });
    offerId = posted.id;
    state('Waiting for the host to answer…');
    while (pc === peer) {
      const answer = await api('GET', '/v1/browser/offers/' + posted.id).catch(e => { if (e.status === 404) return null; throw e; });
      if (!answer) { if (pc === peer) { state('The host refused or stopped the request.'); close(false); } return; }
      if (answer.state === 'answered' && answer.answer) {
        const sdp = answer.answer.trim().startsWith('{') ? JSON.parse(answer.answer) : { type: 'answer', sdp: answer.answer };
        await peer.setRemoteDescription(sdp);
        state('Answered. Connecting…');
        return;
      }
      await new Promise(done => setTimeout(done, 1000));
    }
  }

  function open(peer, ch) {
    channel = ch;
    ch.onopen = () => {
      state('Connected. Waiting for the host to approve viewing…');
      send({ type: 'ready' }); send({ type: 'chat-ready', version: 1 });
    };
    ch.onmessage = e => receive(JSON.parse(e.data));
    ch.onclose = () => { if (pc === peer) { state('The session ended.'); close(false); } };
    peer.onconnectionstatechange = () => { if (peer.connectionState === 'failed' && pc === peer) { state('The connection failed.'); close(false); } };
  }

  function receive(p) {
    if (p.type === 'frame-part') {
      if (!parts || parts.id !== p.id) parts = { id: p.id, data: [] };
      parts.data[p.index] = p.data;
      if (parts.data.filter(x => x !== undefined).length === p.count) { const whole = parts.data.join(''); parts = null; receive(JSON.parse(whole)); }
      return;
    }
    if (p.type === 'status') {
      status = p;
      state(!p.viewing ? 'Connected. Waiting for the host to approve viewing…' : p.desktopPaused ? 'The host paused its screen.' :
        'Viewing' + (p.control ? ' with control' : '') + (p.chatAvailable ? ' · chat on' : '') + '.');
      if (p.viewing && !poller) poller = setInterval(() => { if (status && status.viewing && !status.desktopPaused) send({ type: 'poll' }); }, 250);
    }
    else if (p.type === 'frame') { frame = { id: p.id, epoch: p.epoch }; $('frame').src = 'data:image/jpeg;base64,' + p.jpeg; }
    else if (p.type === 'chat') line('Host: ' + p.text);
    else if (p.type === 'chat-accepted') line('(delivered #' + p.sequence + ')');
  }

  // A click is a move, a left press and a release at that point, 0..65535 across the shown screen.
  function click(e) {
    if (!status || !status.control || !frame) return state('Ask for control first and wait for a frame.');
    const img = $('frame'), a = Math.round(e.offsetX / Math.max(1, img.clientWidth - 1) * 65535), b = Math.round(e.offsetY / Math.max(1, img.clientHeight - 1) * 65535);
    for (const action of [1, 2, 3])
      send({ type: 'input', sessionId: status.sessionId, frame: frame.id, epoch: frame.epoch, controlEpoch: status.controlEpoch, sequence: ++sequence, action, a: Math.min(65535, a), b: Math.min(65535, b) });
    line('(pointer click sent at ' + a + ',' + b + ')');
  }

  function chat() {
    const text = $('chatText').value;
    if (!text || !status || !status.chatAvailable) return state('Chat is available once viewing is approved.');
    send({ type: 'chat', sessionId: status.sessionId, sequence: ++chatSequence, text });
    line('Me: ' + text); $('chatText').value = '';
  }

  function close(tell) {
    if (tell) send({ type: 'stop' });
    const peer = pc, id = offerId;
    pc = channel = status = frame = parts = null; offerId = null; clearInterval(poller); poller = 0;
    if (peer) setTimeout(() => peer.close(), tell ? 300 : 0);
    if (id) api('DELETE', '/v1/browser/offers/' + id).catch(() => {});
    if (tell) state('Closed.');
  }

  const fail = e => state('Failed: ' + (e && e.message || e));
  $('hosts').addEventListener('click', () => listHosts().catch(fail));
  $('connect').addEventListener('click', () => connect().catch(e => { close(false); fail(e); }));
  $('control').addEventListener('click', () => send({ type: 'control' }));
  $('close').addEventListener('click', () => close(true));
  $('frame').addEventListener('click', click);
  $('chatSend').addEventListener('click', chat);
  const given = new URLSearchParams(location.hash.slice(1)).get('key');
  if (given) { $('key').value = given; listHosts().catch(fail); }
})();
