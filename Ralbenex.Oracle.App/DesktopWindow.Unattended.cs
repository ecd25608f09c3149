/*
 * Keeps the host side of saved trusted access in step with the linked account, and also runs the
 * browser-hosting bridge, the browser viewer and the window's WebView2 and form event handlers. On
 * each account refresh, ApplyUnattendedSnapshot reconciles the locally saved record
 * (unattendedLocal, persisted through unattendedStore) with the account snapshot. It either
 * finishes activation at once or starts a background activation thread once an enrollment is
 * approved. An incoming unattended session passes through PrepareUnattendedHost, which checks it
 * against the local policy, consumes its authorization id and creates the unattendedLease. Account
 * calls run on background threads whose context objects capture the epoch and grant current at
 * start, and accountBusy marks that one is outstanding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Microsoft.Web.WebView2.Core;
namespace Ralbenex.Oracle.App;
sealed partial class DesktopWindow:Form{
 /// <summary>
 /// Every condition must hold, including that the current layout of the saved screens still equals
 /// the approved layout, so a monitor change alone stops receiving. Any exception while evaluating,
 /// for example from ScreenLayout, is treated as not receiving.
 /// </summary>
 bool UnattendedReceiving{get{
  try{return AccountLinked&&unattendedPolicyCurrent&&unattendedLocal!=null&&unattendedLocal.Activated&&!unattendedLocal.Paused&&unattendedLocal.Policy.Enabled&&
   unattendedLocal.Policy.ExpiresAt>NativeAccountClient.Now&&ScreenLayout(unattendedLocal.Policy.Screens)==unattendedLocal.Policy.Layout;}
  catch{return false;}
 }}
 /// <summary>
 /// Reports "activating" while an activation thread is running; otherwise defers to the saved
 /// record, and yields null when nothing is enrolled.
 /// </summary>
 string? UnattendedApprovalState() =>
  unattendedActivationBusy?"activating":unattendedLocal?.ApprovalState(NativeAccountClient.Now,unattendedReviewCurrent);
 /// <summary>
 /// Builds the state object for the web interface. Paused is reported as true when no record
 /// exists, and the policy list keeps only policies in which this device is the controller; it is
 /// empty without a snapshot.
 /// </summary>
 object UnattendedState(){
  return new{status=unattendedStatus,enrolled=unattendedLocal!=null,active=UnattendedReceiving,paused=unattendedLocal==null||unattendedLocal.Paused,pending=unattendedLocal!=null&&!unattendedLocal.Activated,
   approvalState=UnattendedApprovalState(),controller=unattendedLocal?.Policy.Controller,expiresAt=unattendedLocal?.Policy.ExpiresAt??0,policies=accountSnapshot?.Unattended?.Policies.Where(p=>p.Controller==session.OwnPin).Select(p=>new{host=p.Host,enabled=p.Enabled,control=p.AllowControl,clipboard=p.AllowClipboard,files=p.AllowFiles,automatic=p.AutomaticConnections,expiresAt=p.ExpiresAt}).ToArray()??Array.Empty<object>()};
 }
 /// <summary>
 /// Takes the first policy the device matches through TrustedConnectionContext.MatchesPolicy. It
 /// requires accountSnapshot to be set, since the null-forgiving operator adds no check.
 /// </summary>
 NativeUnattendedPolicy? ResolveTrustedConnection(NativeAccountDevice device){
  var unattended=accountSnapshot!.Unattended;
  var host=unattended?.Policies.FirstOrDefault(new TrustedConnectionContext{Window=this,device=device}.MatchesPolicy);
  // Only a current policy is chosen: enabled and unexpired.
  return host is{Enabled:true}&&host.ExpiresAt>NativeAccountClient.Now?host:null;
 }
 /// <summary>
 /// The epoch is raised first, so any background context that captured the old value now carries a
 /// stale one. The lease is stopped even when nothing is enrolled.
 /// </summary>
 void PauseUnattendedLocally(){
  unattendedEpoch++;
  unattendedLease?.Stop();
  // AllowActivation is cleared so ApplyUnattendedSnapshot will not start activation again for a
  // paused record.
  if(unattendedLocal==null)return;
  unattendedLocal.AllowActivation=false;unattendedLocal.Paused=true;unattendedStatus="Saved trusted access is blocked on this computer.";
  try{unattendedStore!.Pause();unattendedStore.Save(unattendedLocal);}
  catch{try{unattendedStore!.Clear();}catch{}unattendedLocal=null;unattendedStatus="Host policy could not be saved. Trusted access is disabled.";}
 }
 /// <summary>
 /// Shows a modal confirmation. On cancel it returns false with the defaults, control false and 60
 /// minutes. The enrollment flag shows the full-access box and duration list; when it is false they
 /// stay hidden and unchecked.
 /// </summary>
 bool ConfirmTrustedHost(string title,string detail,bool enrollment,out bool control,out int minutes){
  control=false;minutes=60;
  using var form=new Form{Text=title,ClientSize=new Size(740,500),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false};
  var text=new TextBox{Multiline=true,ReadOnly=true,Text=detail,Location=new Point(22,20),Size=new Size(596,270),ScrollBars=ScrollBars.Vertical,TabStop=false};
  var allowControl=new CheckBox{Text="Allow full access: keyboard/mouse, clipboard and file offers",Location=new Point(22,305),AutoSize=true,Visible=enrollment};
  var duration=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(22,329),Width=260,Visible=enrollment};
  duration.Items.AddRange(new object[]{"1 hour","8 hours","1 day","7 days","30 days"});
  duration.SelectedIndex=0;
  var confirm=new CheckBox{Text="I authorize automatic connections from this verified controller until expiry.",Location=new Point(22,375),AutoSize=true};
  var ok=new Button{Text=title,Location=new Point(360,430),Size=new Size(250,40),Enabled=false};
  var cancel=new Button{Text="Cancel",Location=new Point(220,430),Size=new Size(120,40),DialogResult=DialogResult.Cancel};
  // OK is enabled only while the authorization box is ticked, and the click handler checks it
  // again before closing with OK.
  confirm.CheckedChanged+=(_,_)=>ok.Enabled=confirm.Checked;
  ok.Click+=(_,_)=>{if(confirm.Checked)form.DialogResult=DialogResult.OK;};
  form.Controls.AddRange(new Control[]{text,allowControl,duration,confirm,ok,cancel});form.CancelButton=cancel;
  if(form.ShowDialog(this)!=DialogResult.OK)return false;
  control=allowControl.Checked;
  // Index order must match the list items above. For example, "7 days" is index 3, giving 10080
  // minutes (7 × 24 × 60).
  minutes=new[]{60,480,1440,10080,43200}[duration.SelectedIndex];
  return true;
 }
 /// <summary>
 /// Enrollment starts on the UI thread and finishes on a background thread. The controller must be
 /// a linked Windows device other than this one, matched by its normalized pin.
 /// </summary>
 void EnrollUnattendedHost(string peer){
  RequireIdle();
  if(!AccountLinked||accountBusy||accountSnapshot==null)throw new InvalidOperationException("Link the host account and refresh its devices first.");
  peer=Identity.NormalizePin(peer);
  // SingleOrDefault throws if two devices share the fingerprint. This device itself is excluded by
  // its own pin.
  var device=accountSnapshot.Devices.SingleOrDefault(d=>d.Platform=="windows"&&d.Fingerprint!=session.OwnPin
   &&string.Equals(d.Fingerprint,peer,StringComparison.Ordinal))??throw new InvalidOperationException("Select an account-linked Windows controller.");
  // Only one controller can be enrolled at a time, so a record for a different pin must be revoked
  // first.
  if(unattendedLocal!=null&&unattendedLocal.Policy.Controller!=peer)
   throw new InvalidOperationException("Remove the existing controller approval before choosing another controller.");
  // When an approval is already pending, the portal review is reopened instead of starting a
  // second enrollment.
  if(UnattendedApprovalState()=="pending"){OpenUnattendedReview();return;}
  if(sharedDisplayIds.Length==0)throw new InvalidOperationException("Choose the host screens first.");
  // The screen ids are copied so later changes to sharedDisplayIds cannot alter what is sent. The
  // layout is computed from the same copy.
  var screens=(string[])sharedDisplayIds.Clone();var layout=ScreenLayout(screens);
  if(!ConfirmTrustedHost("Approve trusted access",
   "This PC will be the HOST. Only the following controller may access the selected screens without someone approving on this PC.\r\n\r\nController: "+device.Name+"\r\nFingerprint: "+peer+"\r\n\r\nHost fingerprint: "+session.OwnPin+"\r\nScreens: "+string.Join(", ",screens)+"\r\n\r\nVerify this policy once with your authenticator in the portal. Later connections from this controller use its device identity without repeated approval. Full access includes clipboard text and file offers; receiving each file still requires acceptance. Voice and microphone are excluded. Oracle must be open and Windows unlocked. Sessions last at most 10 minutes. Stop all access pauses this host persistently.",
   true,out bool control,out int minutes))return;
  // The epoch and grant are captured before the thread starts, and accountBusy blocks other
  // account requests until it finishes.
  var epoch=unattendedEpoch;accountBusy=true;unattendedStatus="Preparing owner verification.";var grant=accountGrant!;
  PushState();
  // Full access covers clipboard and files as well, and the policy allows automatic connections.
  new Thread(new EnrollmentContext{screens=screens,layout=layout,control=control,minutes=minutes,policyEpoch=epoch,grant=grant,Window=this,peer=peer}.EnrollUnattended){IsBackground=true}.Start();
 }
 /// <summary>
 /// Valid only while the saved approval is pending. The review URL is opened through the shell in
 /// the default browser.
 /// </summary>
 void OpenUnattendedReview(){
  if(!AccountLinked||UnattendedApprovalState()!="pending")
   throw new InvalidOperationException("No current approval is ready to open. Restart trusted access approval if it has expired.");
  Process.Start(new ProcessStartInfo(accountClient!.UnattendedReviewUrl(unattendedLocal!)){UseShellExecute=true});
 }
 /// <summary>
 /// Runs after each account refresh. Without unattended data, the policy is marked not current and
 /// any lease is stopped.
 /// </summary>
 void ApplyUnattendedSnapshot(){
  var u=accountSnapshot?.Unattended;
  if(u==null){unattendedPolicyCurrent=false;unattendedLease?.Stop();return;}
  // The grant's expiry is only ever moved later, and a value beyond the fixed ceiling from Now
  // throws before anything is saved.
  if(accountGrant!=null&&u.GrantExpiresAt>accountGrant.ExpiresAt){
   if(u.GrantExpiresAt>NativeAccountClient.Now+2678400000L)throw new InvalidDataException("Invalid device link lifetime.");
   accountGrant.ExpiresAt=u.GrantExpiresAt;accountStore!.Save(accountGrant);
  }
  var local=unattendedLocal;
  // The matching server policy is looked up by id. It counts as current only if it is enabled,
  // unexpired and has the same scope as the saved one.
  var current=local!=null?u.Policies.FirstOrDefault(p=>p.Id==local.Policy.Id):null;
  unattendedPolicyCurrent=local!=null&&current!=null&&current.Enabled&&current.ExpiresAt>NativeAccountClient.Now&&
   local.Policy.SameScope(current);
  // An active lease is refreshed with the server policy while receiving still holds, and stopped
  // otherwise.
  if(unattendedLease!=null){
   if(UnattendedReceiving&&current!=null)unattendedLease.Refresh(current);else unattendedLease.Stop();
  }
  if(local==null)return;
  if(local.Activated){
   // The checks run in priority order: paused, then policy not current, then a changed layout (the
   // remaining reason receiving fails once the policy is current), then whether connections are
   // automatic.
   unattendedStatus=local.Paused?"Saved trusted access is blocked on this computer.":!unattendedPolicyCurrent?"The saved approval is currently unavailable. Check its status in the portal."
    :!UnattendedReceiving?"Trusted access is unavailable because the approved screen layout changed."
    :local.Policy.AutomaticConnections?"Saved device ready for automatic connections.":"Trusted access ready. Connection approval is required in the portal.";
   return;
  }
  // Activation is skipped while one is already running, or after a local pause has cleared
  // AllowActivation.
  if(unattendedActivationBusy||!local.AllowActivation)return;
  var now=NativeAccountClient.Now;
  var starter=new UnattendedActivationStarter{local=local,now=now,policyEpoch=unattendedEpoch,grant=accountGrant!,Window=this};
  var enrollment=u.Enrollments.FirstOrDefault(starter.MatchesEnrollment);
  // Whether a matching enrollment exists feeds the "pending" state reported by
  // UnattendedApprovalState.
  unattendedReviewCurrent=enrollment!=null;
  // When the snapshot already holds the approved policy, activation completes here on the UI
  // thread without an account call.
  if(local.CanFinishApprovedPolicy(current,now)){FinishUnattendedActivation(local,current!);return;}
  if(enrollment==null||enrollment.State!="approved")return;
  // Both flags are set before the thread starts, so a refresh that arrives meanwhile returns early
  // at the check above.
  unattendedActivationBusy=true;accountBusy=true;
  new Thread(starter.ActivateUnattended){IsBackground=true}.Start();
 }
 /// <summary>
 /// Checks the approval and the live screen layout again before adopting the server's policy. Any
 /// failure pauses the host locally, which may clear the store, and reports the error.
 /// </summary>
 void FinishUnattendedActivation(NativeUnattendedLocal local,NativeUnattendedPolicy current){
  try{
   if(!local.CanFinishApprovedPolicy(current,NativeAccountClient.Now)||ScreenLayout(current.Screens)!=current.Layout)
    throw new InvalidOperationException("The approved screens changed. Review trusted access on this PC.");
   local.Policy=current;local.Activated=true;local.Paused=false;
   // The record is enabled in the store, then the grant is saved with any expiry that was extended
   // earlier.
   unattendedStore!.Enable(local);accountStore!.Save(accountGrant!);
   unattendedPolicyCurrent=true;
   unattendedStatus="Trusted host enrolled for its saved scopes. Voice and microphone are off.";
  }catch(Exception exception){PauseUnattendedLocally();AccountError(exception,false);}
 }
 /// <summary>
 /// The request must name the saved controller, policy id and revision exactly, so a request under
 /// an older revision is refused. A copy of the screen list is returned.
 /// </summary>
 string[] UnattendedScreens(NativeSessionRequest request){
  if(!UnattendedReceiving||unattendedLocal!.Policy.Controller!=request.Controller||
   unattendedLocal.Policy.Id!=request.PolicyId||unattendedLocal.Policy.Revision!=request.PolicyRevision)
   throw new InvalidOperationException("No matching local unattended policy.");
  return (string[])unattendedLocal.Policy.Screens.Clone();
 }
 /// <summary>
 /// Non-unattended requests return null, and they must not carry an unattended authorization.
 /// </summary>
 UnattendedLease?PrepareUnattendedHost(NativeSessionRequest request,NativeHostTransport transport){
  if(request.Mode!="unattended"){
   if(transport.Authorization!=null)throw new InvalidDataException("Unexpected unattended authority.");
   return null;
  }
  // Called only for its checks; it throws when no matching local policy exists.
  UnattendedScreens(request);
  var local=unattendedLocal!;
  transport.Authorization!.Validate(local.Policy,NativeAccountClient.Now);
  // Each authorization id is accepted once. It is stored and saved before the lease is created, so
  // a second request with the same id throws here.
  if(local.LastAuthorizationId==transport.Authorization.AuthorizationId)throw new InvalidDataException("Unattended admission has already been used on this host.");
  local.LastAuthorizationId=transport.Authorization.AuthorizationId;unattendedStore!.Save(local);
  unattendedLease=new(local.Policy,transport.Authorization);
  return unattendedLease;
 }
 /// <summary>
 /// Needs an activated record. The dialog runs in non-enrollment mode, so its outputs are discarded
 /// and the saved policy's scopes stay as they are.
 /// </summary>
 void ResumeUnattendedHost(){
  RequireIdle();if(!AccountLinked||accountBusy||unattendedLocal is not{Activated:true})throw new InvalidOperationException("No enrolled host policy is available.");
  if(!ConfirmTrustedHost("Allow saved trusted access",
   "Allow saved access for controller "+unattendedLocal.Policy.Controller+"\r\n\r\nSelected screens: "+string.Join(", ",unattendedLocal.Policy.Screens)+"\r\nThe saved host policy controls whether connections are automatic. Voice and microphone remain off.",
   false,out _,out _))return;
  ChangeUnattendedHost("Resume");
 }
 /// <summary>
 /// The host is paused locally before the account is told, so access stops even if the revoke
 /// request fails.
 /// </summary>
 void RevokeUnattendedHost(){
  RequireIdle();if(unattendedLocal==null)return;
  if(MessageBox.Show(this,"Remove this host's saved unattended trust? New access will require enrollment again.","Revoke unattended access",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
  PauseUnattendedLocally();
  ChangeUnattendedHost("Revoke");
 }
 /// <summary>
 /// The epoch is read after any local pause, so a revoke carries the raised value.
 /// </summary>
 void ChangeUnattendedHost(string operation){if(accountBusy)throw new InvalidOperationException("Wait for the account request.");
  var epoch=unattendedEpoch;var local=unattendedLocal;var grant=accountGrant!;
  // The operation (Pause, Resume or Revoke) goes to the account under its own name.
  accountBusy=true;new Thread(new UnattendedChangeContext{policyEpoch=epoch,local=local!,grant=grant,Window=this,operation=operation}.Run){IsBackground=true}.Start();
 }
 /// <summary>
 /// Runs on the controller side, requesting a session from a saved trusted host.
 /// </summary>
 void RequestUnattendedConnection(string peer,bool control,bool full=false){
  RequireIdle();
  if(!AccountLinked||accountBusy||accountSnapshot==null||accountSnapshot.Unattended==null)throw new InvalidOperationException("Refresh the linked account first.");
  peer=Identity.NormalizePin(peer);
  var access=new UnattendedAccessRequest{Window=this,peer=peer,control=control,full=full};
  var policy=accountSnapshot.Unattended.Policies.FirstOrDefault(access.MatchesPolicy);
  // Control needs AllowControl. Full access additionally needs clipboard, files and automatic
  // connections; for example, full with AllowFiles false throws.
  if(policy==null||!policy.Enabled||policy.ExpiresAt<=NativeAccountClient.Now||(control&&!policy.AllowControl)||(full&&(!(policy.AllowControl&&policy.AllowClipboard&&policy.AllowFiles)||!policy.AutomaticConnections)))
   throw new InvalidOperationException("Trusted access requires a current approval for this device and these permissions.");
  var device=accountSnapshot.Devices.FirstOrDefault(d=>d.Fingerprint==peer&&d.Platform=="windows");
  // Only an explicit false blocks the request; a device that is unknown or has no value passes.
  if(device?.UnattendedAccepting==false)throw new InvalidOperationException("Trusted access is saved. Open Oracle on the receiving PC and allow saved trusted access if it is blocked.");
  long epoch=accountConnections.BeginRequest();
  // The account timer is shortened to 1500 while the request is outstanding.
  accountTimer.Interval=1500;
  var grant=accountGrant!;accountBusy=true;accountStatus="Authorizing the saved device…";PushState();
  // Only one outstanding request id is kept. A reply the guard refuses is sent for cancellation.
  access.epoch=epoch;access.grant=grant;new Thread(access.Run){IsBackground=true}.Start();
 }
 /// <summary>
 /// Captures the connection epoch, grant and a copy of the shared screens for the background
 /// verification.
 /// </summary>
 void StartBrowserAccountHost(NativeSessionRequest request){
  var epoch=accountConnectionEpoch;var grant=accountGrant!;var screens=(string[])sharedDisplayIds.Clone();accountBusy=true;accountStatus="Verifying browser session identity…";
  new Thread(new BrowserAccountHostContext{epoch=epoch,grant=grant,screens=screens,Window=this,request=request}.Run){IsBackground=true}.Start();
 }
 /// <summary>
 /// Messages are ignored unless browser hosting is active and the id matches the current offer.
 /// Text lengths are bounded by the limits given to ReadText.
 /// </summary>
 void BrowserBridge(Dictionary<string,object?>data){
  if(browserOffer==null||!session.BrowserHosting||ReadText(data,"id",64)!=browserOffer.Id)return;
  var kind=ReadText(data,"kind",16);var value=ReadText(data,"value",16384);
  // A packet the session rejects ends the session, logging its failure code or "invalid-message"
  // for other exceptions.
  if(kind=="closed"){Log("Browser session stopped: transport-closed.");EndAccountSession();}
  else if(kind=="packet"){try{session.BrowserPacket(value);}catch(Exception exception){var failure=exception as DesktopFailureException;Log("Browser session stopped: "+(failure?.Code.ToString()??"invalid-message")+".");EndAccountSession();}}
  else if(kind=="chat-send")session.BrowserChatSendResult(value);
  else if(kind=="answer"&&!browserAnswerBusy){
   browserAnswerBusy=true;var offer=browserOffer;var grant=accountGrant!;var epoch=accountConnectionEpoch;
   new Thread(new BrowserAnswerRequest{value=value,offer=offer,grant=grant,epoch=epoch,Window=this}.Run){IsBackground=true}.Start();
  }
  else throw new ArgumentException("Invalid browser transport event.");
 }
 /// <summary>
 /// Renews only while an offer exists and the session is still hosting in the browser.
 /// </summary>
 void RenewBrowserAccountHost(){if(browserOffer==null||!session.BrowserHosting)return;session.RenewBrowserLease();}
 void CancelBrowserRequest(NativeAccountGrant? grant,string? id){
  if(grant==null||id==null)return;
  new Thread(new BrowserRequestCancelContext{Window=this,grant=grant,id=id}.Run){IsBackground=true}.Start();
 }
 /// <summary>
 /// The offer is cleared before its request is cancelled in the background, so bridge messages for
 /// it are ignored from then on.
 /// </summary>
 void StopBrowserAccount(){
  StopBrowserViewer();
  var offer=browserOffer;browserOffer=null;browserAnswerBusy=false;
  if(offer!=null)CancelBrowserRequest(accountGrant,offer.Id);
 }
 /// <summary>
 /// Requires a device that is available and browser hosting. The new context keeps the current
 /// grant so later requests can detect a grant change.
 /// </summary>
 void StartBrowserViewer(NativeAccountDevice selected){
  if(!selected.Available||!selected.BrowserHosting)throw new InvalidOperationException("Start screen sharing on the Android phone, then refresh Devices.");
  var context=new BrowserViewerContext{Pin=selected.Fingerprint,Grant=accountGrant};
  browserViewer=context;PushState();
  Post(new{type="browser-viewer-start",token=context.Token,device=new{fingerprint=selected.Fingerprint,name=selected.Name,nickname=selected.Nickname,lastSeen=selected.LastSeen,busyUntil=selected.BusyUntil,linkExpiresAt=selected.LinkExpiresAt,acceptingRequests=selected.Available,browserHosting=selected.BrowserHosting}});
 }
 /// <summary>
 /// Requests with a foreign token are dropped silently. Other rejected requests receive a reply
 /// with ok false.
 /// </summary>
 void BrowserViewerRequest(Dictionary<string,object?>data){
  var viewer=browserViewer;if(viewer==null||ReadText(data,"token",32)!=viewer.Token)return;
  var id=Number(data,"id");var action=ReadText(data,"action",20);
  var payload=data["payload"] as Dictionary<string,object?>;
  // A changed grant, detected by reference, refuses requests made under the viewer's original
  // grant.
  if(id<1||payload==null||viewer.Busy||!AccountLinked||!ReferenceEquals(accountGrant,viewer.Grant)){ReplyBrowserViewer(viewer,id,null);return;}
  // "request" is allowed once and only for the viewer's own host pin. "read" and "stop" must name
  // the current session id, and "configuration" needs no further check.
  if(action=="request"){if(viewer.Requested||!payload.TryGetValue("host",out var pin)||!string.Equals(pin as string,viewer.Pin,StringComparison.Ordinal)){ReplyBrowserViewer(viewer,id,null);return;}viewer.Requested=true;}
  else if(action=="read"||action=="stop"){if(viewer.SessionId==null||!payload.TryGetValue("id",out var sid)||!string.Equals(sid as string,viewer.SessionId,StringComparison.Ordinal)){ReplyBrowserViewer(viewer,id,null);return;}}
  else if(action!="configuration"){ReplyBrowserViewer(viewer,id,null);return;}
  // Busy is set before the thread starts, refusing overlapping requests until the operation clears
  // it. After "stop", the viewer is closed on the UI thread.
  viewer.Busy=true;
  new Thread(()=>{new BrowserViewerOperation{viewer=viewer,id=id,action=action,payload=payload,Window=this}.Run();
   if(action=="stop")Ui(()=>CloseBrowserViewer(viewer.Token));}){IsBackground=true}.Start();
 }
 /// <summary>
 /// ok is derived from whether a result is present, so a null result signals failure.
 /// </summary>
 void ReplyBrowserViewer(BrowserViewerContext viewer,int id,object? result){Post(new{type="browser-viewer-result",token=viewer.Token,id,ok=result!=null,result});}
 /// <summary>
 /// The token check keeps a late close for an old viewer from closing a newer one.
 /// </summary>
 void CloseBrowserViewer(string token){
  if(browserViewer==null||browserViewer.Token!=token)return;
  StopBrowserViewer();PushState();PollAccount();
 }
 void StopBrowserViewer(){
  var viewer=browserViewer;if(viewer==null)return;
  browserViewer=null;string? canceled;
  // The session id is taken and cleared under the viewer's lock while Closed is set, so it is read
  // once here and then cancelled with the account.
  lock(viewer){viewer.Closed=true;canceled=viewer.SessionId;viewer.SessionId=null;}
  if(canceled!=null)CancelBrowserViewer(viewer.Grant,canceled);
  Post(new{type="browser-viewer-closed",token=viewer.Token});
 }
 void CancelBrowserViewer(NativeAccountGrant? grant,string id){
  if(grant!=null)new Thread(new BrowserViewerCancelContext{Window=this,grant=grant,id=id}.Run){IsBackground=true}.Start();
 }
 bool ShouldCloseToTray(){
  // Closing to the tray is the default when the setting is unset.
  return settings.CloseToTray??true
  ;}
 /// <summary>
 /// Chat messages carry the session epoch so the interface can tie them to a session.
 /// </summary>
 void PostChatMessage(long epoch,string text,bool outgoing){
  Post(new{type="session-chat-message",epoch,text,outgoing});
 }
 void PostChatNotice(long epoch,string text){
  Post(new{type="session-chat-notice",epoch,text});
 }
 void OnExitRequested(object? sender,EventArgs e){
  ExitApplication();
 }
 void OnInterfaceUnavailable(object? sender,EventArgs e){
  ShowInterfaceUnavailable();
 }
 void OnRecoveryTimerFormClosed(object? sender,FormClosedEventArgs e){
  interfaceRecoveryTimer.Dispose();
 }
 void OnEndSessionRequested(object? sender,EventArgs e){
  EndSession();
 }
 void OnSessionReleased(object? sender,EventArgs e){
  // After release, voice input aimed at the remote side is stopped on the UI thread unless remote
  // input has focus.
  session.Release();Ui(()=>{if(voiceTarget=="remote"&&voiceListening&&!RemoteInputFocused)StopVoice(true);});
 }
 void StopRemoteSpeech(){
  // The field is read once into a local, and speech is stopped only when voice targets the remote
  // side.
  var item=speech;if(voiceTarget=="remote"&&item!=null)item.Stop();
 }
 void StopRemoteSpeechOnDeactivate(){
  var item=speech;if(voiceTarget=="remote"&&item!=null)item.Stop();
 }
 /// <summary>
 /// Releases presence, voice, the viewer, the session, the hotkey registration and any audio
 /// notice, then drops the key, the invitation, the pending join and the last frame.
 /// </summary>
 void OnFormClosingCleanup(object? sender,FormClosingEventArgs e){
  if(sessionPresence!=null){sessionPresence.Dispose();sessionPresence=null;}
  StopVoice(false);if(viewer!=null)viewer.Close();session.Dispose();if(hotkey)_=UnregisterHotKey(Handle,StopAudioHotkey);if(audioNotice!=null)audioNotice.CloseSilently();
  ownerKey=null;invitation=null;pendingJoin=null;latestFrame=null;
 }
 void OnInvitationTimerTick(object? sender,EventArgs e){
  // An invitation is cleared once its UTC expiry passes, and the interface is updated.
  if(invitation!=null&&DateTime.UtcNow>=invitationExpires){invitation=null;PushState();}
 }
 static void OnPermissionRequested(object? sender,CoreWebView2PermissionRequestedEventArgs e){
  // Every permission request from the web view is denied.
  e.State=CoreWebView2PermissionState.Deny;
 }
 static void OnNewWindowRequested(object? sender,CoreWebView2NewWindowRequestedEventArgs e){
  // Marking it handled without supplying a window suppresses any new window.
  e.Handled=true;
 }
 static void OnDownloadStarting(object? sender,CoreWebView2DownloadStartingEventArgs e){
  // Downloads from the web view are always cancelled.
  e.Cancel=true;
 }
 void OnNavigationStarting(object? sender,CoreWebView2NavigationStartingEventArgs e){
  // Only navigation to exactly Origin is allowed. During recovery, the navigation id is recorded
  // so completion can be matched.
  if(e.Uri!=Origin){e.Cancel=true;return;}
  if(interfaceState==InterfaceState.Recovering)recoveryNavigationId=e.NavigationId;
 }
 void OnNavigationCompleted(object? sender,CoreWebView2NavigationCompletedEventArgs e){
  // Only the completion of the recorded recovery navigation counts. Success finishes recovery, and
  // failure shows the unavailable interface.
  if(interfaceState!=InterfaceState.Recovering||recoveryNavigationId!=e.NavigationId)return;
  if(e.IsSuccess)
  {
   recoveryNavigationComplete=true;
   CompleteInterfaceRecovery();
  }
  else
  {
   ShowInterfaceUnavailable();
  }
 }
}
