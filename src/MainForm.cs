/*
 * Runs the main window and tray icon of a drive client. It enrolls or reconnects a device, starts
 * a sync engine and mounts its drive, keeps the tray icon and hover overlay in step with the
 * engine's queue, and polls for and launches client updates. On Shown, LoadExistingDevice starts
 * TryReconnectExistingDeviceAsync, which retries every ten seconds until saved credentials give an
 * active heartbeat and StartSync succeeds; ConnectClicked handles first enrollment, pending team
 * setups and logging in again after a deliberate disconnect. Most paths treat a null _syncEngine
 * as "not connected", and StartSync returns early while an engine exists, so callers dispose and
 * null the engine before starting another mode. Update launch, storage-mode switching and legacy
 * cleanup hold each other off through _automaticUpdateStarted, _switchingStorageMode,
 * _updatePauseStarted and _legacyCleanupTask.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVel;

sealed class MainForm : Form {
 /// <summary>
 /// _code takes the connection code and _deviceName the device name; callers trim both before
 /// checking them against the code patterns.
 /// </summary>
 readonly TextBox _code,_deviceName;
 readonly Button _connect,_openFolder; readonly Label _status,_heading,_description;
 readonly SuccessGraphic _successGraphic;
 readonly NotifyIcon _tray;
 readonly ToolStripMenuItem _disconnectMenuItem;
 readonly Icon _baseTrayIcon;
 /// <summary>
 /// Holds the most recently rendered tray icon, so it can be disposed when a newer one replaces it
 /// or when the tray falls back to _baseTrayIcon.
 /// </summary>
 Icon? _dynamicTrayIcon;
 PictureBox _logo;
 /// <summary>
 /// A null value means there is no usable connection in memory; StartSync refuses to run without
 /// it, so every connect path sets it before starting the engine.
 /// </summary>
 DeviceCredentials? _credentials;
 /// <summary>
 /// Set only when the server rejected the code of a pending team setup that matches the stored
 /// request; ConnectClicked then accepts a corrected code instead of starting a fresh enrollment.
 /// </summary>
 TeamSetupCodeRejectedException? _pendingSetupCodeRejection;
 /// <summary>
 /// The running engine, or null while disconnected. Event handlers capture the engine they were
 /// wired to and compare it with ReferenceEquals, so events from an engine that has since been
 /// replaced are ignored.
 /// </summary>
 ISyncActivitySource? _syncEngine;
 /// <summary>
 /// The mode that StartSync last resolved, used for status texts and to skip a switch to the mode
 /// already running.
 /// </summary>
 string _storageMode="cloud_only";
 bool _switchingStorageMode;
 /// <summary>
 /// The last SyncEngine retired by a storage-mode switch; updates and legacy cleanup wait until its
 /// worker has stopped.
 /// </summary>
 SyncEngine? _retiredSyncEngine;
 /// <summary>
 /// The legacy cleanup task and its cancellation source; a task that has not completed blocks
 /// updates and storage-mode switches.
 /// </summary>
 Task? _legacyCleanupTask;
 CancellationTokenSource? _legacyCleanupCancellation;
 /// <summary>
 /// _legacyCleanupAttempted lets ReconcileOnlineMount start cleanup once per engine; it is reset
 /// with a one-minute delay in _nextLegacyCleanupAt when cleanup asks for a retry or hits an HTTP
 /// error.
 /// </summary>
 bool _legacyCleanupAttempted;
 DateTime _nextLegacyCleanupAt=DateTime.MinValue;
 /// <summary>
 /// ReconcileOnlineMount uses this to attempt a mount of the online drive at most once every five
 /// seconds.
 /// </summary>
 DateTime _nextOnlineMountAttempt=DateTime.MinValue;
 /// <summary>
 /// The drive-health probe runs every 15 seconds on the thread pool; _mountHealthFailures counts
 /// consecutive failed results, and two in a row trigger a remount.
 /// </summary>
 DateTime _nextMountHealthProbe=DateTime.MinValue;
 Task<bool>? _mountHealthProbe;
 int _mountHealthFailures;
 static readonly TimeSpan _autoConnectRetryDelay=TimeSpan.FromSeconds(10);
 /// <summary>
 /// _startupHidden is true only for an automatic start with saved, connected credentials; the form
 /// then stays at zero opacity and out of the taskbar until one of the Show methods clears it.
 /// </summary>
 readonly DriveModeState _driveModeState=new(); bool _startupHidden;
 CancellationTokenSource? _successHideCancellation;
 /// <summary>
 /// Only when this is true does closing the form tear everything down; a user close otherwise just
 /// hides the window to the tray.
 /// </summary>
 bool _allowExit;
 /// <summary>
 /// The 180 ms tray ticker advances the spinner frame and ends the hover overlay once the cursor
 /// moves away.
 /// </summary>
 readonly System.Windows.Forms.Timer _trayQueueTicker=new() { Interval=180 };
 readonly List<SyncQueueSnapshot> _trayQueueSnapshot=new();
 /// <summary>
 /// The maximum number of queue rows asked from the engine for the tray icon, tooltip and overlay.
 /// </summary>
 const int TrayQueueLimit=10;
 /// <summary>
 /// _lastTrayCursor is where the overlay is drawn; _trayHoverAnchor is the point the cursor must
 /// stay within 4 pixels of to keep the overlay open.
 /// </summary>
 Point _lastTrayCursor;
 Point _trayHoverAnchor;
 bool _trayHoverActive;
 int _trayActiveQueueTotal;
 int _traySpinnerFrame;
 SyncTrayOverlay? _trayOverlay;
 SyncDriveBrowser? _driveBrowser;
 CancellationTokenSource? _autoConnectCts;
 /// <summary>
 /// A wait handle set by another launch of the program to ask for the drive to be opened; the
 /// instance timer polls it with a zero timeout.
 /// </summary>
 readonly EventWaitHandle _openDriveSignal;
 /// <summary>
 /// Marks a pending request to open the drive; OpenRequestedDrive clears it only once the drive can
 /// actually be opened.
 /// </summary>
 bool _openDriveWhenReady;
 readonly System.Windows.Forms.Timer _instanceSignalTimer=new() { Interval=300 };
 readonly ActivityRefreshPump _activityRefreshPump;
 /// <summary>
 /// Update polling runs every 10 seconds normally and every 250 ms while a downloaded package waits
 /// for the local drive to reach a safe point.
 /// </summary>
 const int NormalUpdatePollMilliseconds=10_000;
 const int ReadyUpdatePollMilliseconds=250;
 readonly System.Windows.Forms.Timer _automaticUpdateTimer=new() { Interval=NormalUpdatePollMilliseconds };
 /// <summary>
 /// These ints are 0/1 flags changed with Interlocked: a status check in progress, a bridge
 /// confirmation in progress, an update launch in progress, and the drive held for an update.
 /// </summary>
 int _automaticUpdateCheckRunning,_bridgeConfirmationRunning,_automaticUpdateStarted,_automaticUpdateApplying;
 CancellationTokenSource? _automaticUpdateCancellation;
 /// <summary>
 /// Decides whether a given update command may be attempted now and records each attempt's outcome.
 /// </summary>
 readonly UpdateRetrySchedule _updateRetry=new();
 /// <summary>
 /// The update command the server currently assigns; _pendingUpdatePackageReady is true once its
 /// package is downloaded and verified but still waits for the drive.
 /// </summary>
 ClientUpdateCommand? _pendingAutomaticUpdate;
 bool _pendingUpdatePackageReady;
 readonly VerifiedUpdatePackage _verifiedUpdatePackage=new();
 /// <summary>
 /// The time of the last status read; ordinary polls skip the network when it is less than ten
 /// seconds old.
 /// </summary>
 DateTime _lastUpdateHeartbeat=DateTime.MinValue;
 /// <summary>
 /// DateTime.MinValue means no update pause is in effect; otherwise it is the time
 /// RequestUpdateWorkPause first asked the engine to pause, from which the 30-second limit is
 /// measured.
 /// </summary>
 DateTime _updatePauseStarted=DateTime.MinValue;

   /// <summary>
   /// Builds the form and tray menu, wires all timers and events, and starts the instance-signal
   /// timer; loading the saved device is left to the Shown event.
   /// </summary>
   public MainForm(EventWaitHandle openDriveSignal,bool openDriveRequested=false){
     _openDriveSignal=openDriveSignal;_openDriveWhenReady=openDriveRequested;
     // UseSystemPasswordChar masks the typed connection code.
     _code=new(){PlaceholderText="รหัสเชื่อมต่อ",Font=new Font("Segoe UI",11),Height=42,UseSystemPasswordChar=true};
     _deviceName=new(){PlaceholderText="เช่น แดง",Font=new Font("Segoe UI",11),Height=42};
     _connect=new(){Text="เชื่อมต่อไดรฟ์",Height=46,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(8,126,245),ForeColor=Color.White,Font=new Font("Segoe UI",11,FontStyle.Bold)};
     _openFolder=new(){Text="เปิดไดรฟ์ Veltemex Cloud2You (J:)",Height=42,FlatStyle=FlatStyle.Flat,Visible=false};
     _status=new(){AutoSize=false,Height=55,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.FromArgb(96,113,137)};
     _heading=new(){Text="เชื่อมต่อไดรฟ์กลาง",AutoSize=true,Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Color.FromArgb(7,46,95)};
     _description=new(){Text="กรอกรหัสและชื่อเครื่อง ระบบจะจัดการส่วนที่เหลือให้",AutoSize=true,ForeColor=Color.FromArgb(96,113,137)};
     _successGraphic=new(){Size=new Size(126,126),Visible=false};
     Text="Veltemex Cloud2You · รุ่น "+AppConfig.Version;
     ClientSize=new(500,648);MinimumSize=new Size(480,580);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(246,249,253);

     // A visible form would briefly steal focus during login, so an
     // automatic start with saved, connected credentials stays invisible.
     _startupHidden=SecretStore.LoadCredentials()!=null&&!SecretStore.IsDisconnected()&&!openDriveRequested;
     // Zero opacity and no taskbar button keep the form out of sight while it can still be shown
     // later by resetting both.
     if(_startupHidden){Opacity=0;ShowInTaskbar=false;}
     Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
     // A separate copy of the application icon is kept as the tray's resting icon, falling back to
     // the generic system icon; OnFormClosing disposes it.
     _baseTrayIcon=(Icon)(Icon?.Clone()??SystemIcons.Application.Clone());

     _logo=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom};
     // The logo comes from an embedded resource; when the stream is missing the picture box simply
     // stays empty.
     using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("CylaVel.veltemex-cloud2you-logo.png"))if(s!=null)_logo.Image=new Bitmap(s);

     var hero=new Panel{Dock=DockStyle.Fill,BackColor=Color.White};hero.Controls.Add(_logo);hero.Controls.Add(_successGraphic);
     // Centres the success graphic in the hero panel, clamped at zero; for example a 390x178 panel
     // and a 126-pixel graphic give (132, 26), and a panel narrower than 126 gives x = 0.
     void PlaceGraphics(){_successGraphic.Location=new Point(Math.Max(0,(hero.ClientSize.Width-_successGraphic.Width)/2),Math.Max(0,(hero.ClientSize.Height-_successGraphic.Height)/2));}
     hero.Resize+=(_,_)=>PlaceGraphics();PlaceGraphics();
     // Ten rows in order: hero, heading, description, code label, code box, name label, name box,
     // connect button, open-folder button and a status row that takes the remaining height.
     var form=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(55,25,55,30),ColumnCount=1,RowCount=10,BackColor=Color.White};
     form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
     form.RowStyles.Add(new RowStyle(SizeType.Absolute,178));form.RowStyles.Add(new RowStyle(SizeType.Absolute,48));form.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
     form.RowStyles.Add(new RowStyle(SizeType.Absolute,28));form.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
     form.RowStyles.Add(new RowStyle(SizeType.Absolute,28));form.RowStyles.Add(new RowStyle(SizeType.Absolute,52));form.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
     form.RowStyles.Add(new RowStyle(SizeType.Absolute,52));form.RowStyles.Add(new RowStyle(SizeType.Percent,100));
     _heading.Anchor=AnchorStyles.None;_description.Anchor=AnchorStyles.None;
     _code.Dock=DockStyle.Fill;_deviceName.Dock=DockStyle.Fill;_connect.Dock=DockStyle.Fill;_openFolder.Dock=DockStyle.Fill;_status.Dock=DockStyle.Fill;
     _connect.FlatAppearance.BorderSize=0;_openFolder.FlatAppearance.BorderColor=Color.FromArgb(201,215,232);
     // The table layout fills rows in the order controls are added, so this array order must match
     // the row styles above; the two field labels are later found again by their text.
     foreach(var x in new Control[]{hero,_heading,_description,new Label{Text="รหัสเชื่อมต่อ",Dock=DockStyle.Bottom,ForeColor=Color.FromArgb(64,80,106)},_code,new Label{Text="ชื่อเครื่อง",Dock=DockStyle.Bottom,ForeColor=Color.FromArgb(64,80,106)},_deviceName,_connect,_openFolder,_status})form.Controls.Add(x);
     Controls.Add(form);_connect.Click+=ConnectClicked;_openFolder.Click+=(_,_)=>OpenSyncFolder();FormClosing+=OnFormClosing;

     Microsoft.Win32.SystemEvents.UserPreferenceChanged+=OnUserPreferenceChanged;

     // Compact tray item
     var menu=new ContextMenuStrip();
     menu.Items.Add("เปิด Veltemex Cloud2You",null,(_,_)=>ShowWindow());
     menu.Items.Add("เปิดไดรฟ์ Veltemex Cloud2You (J:)",null,(_,_)=>OpenSyncFolder());
     // Shown only for a cloud-only engine that reports a recovery path; if the shell cannot open
     // that folder, a warning appears and the files remain.
     var localRecovery=new ToolStripMenuItem("Local recovery copies",null,(_,_)=>{
       if(_syncEngine is not CloudOnlyEngine engine||engine.LocalRecoveryPath is not {} recoveryPath)return;
       try{Process.Start(new ProcessStartInfo(recoveryPath){UseShellExecute=true});}
       catch(Exception ex) when(ex is IOException or System.ComponentModel.Win32Exception){MessageBox.Show("Cannot open local recovery copies. The retained files have not been removed.","Veltemex Cloud2You",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
     }) { Visible=false };
     menu.Items.Add(localRecovery);
     // Visibility is recomputed on every menu open because the engine can be replaced at any time.
     menu.Opening+=(_,_)=>localRecovery.Visible=_syncEngine is CloudOnlyEngine {LocalRecoveryPath: not null };
     menu.Items.Add(new ToolStripSeparator());
     // Stays disabled until ShowConnectedState enables it, and DisconnectCurrentDeviceAsync
     // disables it again.
     _disconnectMenuItem=new("ยกเลิกการเชื่อมต่อ",null,async(_,_)=>await DisconnectCurrentDeviceAsync()) { Enabled=false };
     menu.Items.Add(_disconnectMenuItem);
     menu.Items.Add(new ToolStripSeparator());
     // Setting _allowExit first makes OnFormClosing run the full teardown instead of hiding the
     // window.
     menu.Items.Add("ออกจากโปรแกรม",null,(_,_)=>{_allowExit=true;Close();});
     _tray=new NotifyIcon{Icon=_baseTrayIcon,Text="Veltemex Cloud2You",Visible=true,ContextMenuStrip=menu};
     // With no engine there is no drive to open, so a double-click shows the window to let the
     // user connect.
     _tray.DoubleClick+=(_,_)=>
     {
       if(_syncEngine==null)ShowWindow();
       else OpenSyncFolder();
     };
     // Hovering records the cursor as the overlay anchor, draws the overlay at once and starts the
     // ticker, which hides it again once the cursor drifts away.
     _tray.MouseMove+=(_,_)=>{ _lastTrayCursor=Cursor.Position; _trayHoverAnchor=_lastTrayCursor; _trayHoverActive=true; UpdateTrayOverlay(force:true); if(!_trayQueueTicker.Enabled) _trayQueueTicker.Start(); };
     _tray.MouseClick+=(_,eventArgs)=>
     {
       // Only a left click opens the overlay; the right button is left to the context menu.
       if(eventArgs.Button!=MouseButtons.Left)
         return;
       _lastTrayCursor=Cursor.Position;
       _trayHoverAnchor=_lastTrayCursor;
       _trayHoverActive=true;
       UpdateTrayOverlay(force:true);
       if(!_trayQueueTicker.Enabled) _trayQueueTicker.Start();
     };

     _trayQueueTicker.Tick+=(_,_)=>UpdateTrayQueueTick();
     // Work requested from the pump runs on the UI thread through BeginInvoke; the callback
     // refreshes the overlay and drive browser and returns the shell publish result, which is true
     // when no engine runs.
     _activityRefreshPump=new(action=>BeginInvoke(action),()=>
     {
       if(_syncEngine==null)return true;
       UpdateTrayOverlay(force:false);
       _driveBrowser?.RefreshStatus();
       return PublishShellOverlayState();
     },180);

     // Every 300 ms the online mount is reconciled first, then the open-drive signal is tested
     // without blocking; with no engine the window is shown so the user can connect before the
     // drive opens.
     _instanceSignalTimer.Tick+=(_,_)=>
     {
       ReconcileOnlineMount();
       if(!_openDriveSignal.WaitOne(0))return;
       _openDriveWhenReady=true;
       if(_syncEngine==null)ShowWindow();
       else OpenRequestedDrive();
     };
     _automaticUpdateTimer.Tick+=AutomaticUpdateTick;
     _instanceSignalTimer.Start();
     // Loading waits until the form is first shown, whether visibly or at zero opacity.
     Shown+=(_,_)=>LoadExistingDevice();
   }

   /// <summary>
   /// Restarts automatic reconnection: cancelling the previous token makes an earlier loop leave at
   /// its next delay, so only the newest loop keeps retrying.
   /// </summary>
   async void LoadExistingDevice(){
     _autoConnectCts?.Cancel();
     _autoConnectCts?.Dispose();
     _autoConnectCts=new CancellationTokenSource();
     var token=_autoConnectCts.Token;

     // The connect button stays disabled while the automatic attempt runs; paths that need the
     // user re-enable it.
     _connect.Enabled=false;
     _connect.Text="เชื่อมต่ออัตโนมัติ";

     // Keep the UI thread responsive while DNS, TLS, HTTP timeout, or
     // decryption waits. The outer loop is the central reconnect policy.
     _ = TryReconnectExistingDeviceAsync(token);
   }

   /// <summary>
   /// Brings a saved device back online. It first finishes any pending team setup and a blocked
   /// bridge recovery, honours a deliberate disconnect, then loops: read status, handle revocation,
   /// choose the initial mode, launch an assigned update, wait for an active drive, try the
   /// control-plane bridge for legacy devices and finally start syncing. Every failure short of
   /// revocation waits ten seconds and repeats; only cancellation or a final state ends the loop.
   /// </summary>
   async Task TryReconnectExistingDeviceAsync(CancellationToken cancellationToken)
   {
     try
     {
       // A pending team setup must finish first; false means the user has to act and the window is
       // already showing, so loading stops here.
       if(PendingTeamSetupStore.Exists(SecretStore.DirectoryPath)
           &&!await RecoverPendingTeamSetupAsync(cancellationToken))
         return;
       var savedCredentials=SecretStore.LoadCredentials();
       // Without saved credentials there is nothing to resume, so the form returns to manual
       // enrollment.
       if(savedCredentials==null)
       {
         ShowWindow();
         _connect.Enabled=true;
         _connect.Text="เชื่อมต่อไดรฟ์";
         return;
       }
       // Keep Windows startup wired before any network or bridge work.
       ConfigureAutoStart();
       // A blocked bridge recovery keeps its files on disk but drops the in-memory credentials and
       // stops before any network call.
       if(ControlPlaneBridgeTransaction.Recover(savedCredentials,SecretStore.DirectoryPath)==ControlPlaneBridgeRecovery.Blocked)
       {
         _credentials=null;
         SetStatus("พบการเปลี่ยนระบบที่หลักฐานไม่ครบ ระบบเก็บข้อมูลเดิมไว้และหยุดเพื่อให้ผู้ดูแลตรวจสอบ",false);ShowWindow();return;
       }
       // A deliberate disconnect is a user-chosen local state. Never
       // contact the server or mount J from this path.
       if(SecretStore.IsDisconnected())
       {
         _credentials=savedCredentials;
         ShowDisconnectedState(savedCredentials);
         return;
       }

       // Each pass builds a fresh client from the same saved credentials, so a transient failure
       // in one pass cannot leave a broken client behind.
       while(!cancellationToken.IsCancellationRequested)
       {
         try
         {
           // The type of client returned decides which of the branches below run: ApiClient for
           // the legacy control plane, PostgresAgentApi otherwise.
           using var startupApi=AgentConnection.CreateApi(savedCredentials);
           // A legacy device first asks for a bridge to the "postgres" control plane; on success
           // the engine is already running inside TryControlPlaneBridgeAsync, so only branding,
           // auto-start and the connected screen remain.
           if(startupApi is ApiClient legacyApi)
           {
             var bridged=await TryControlPlaneBridgeAsync(savedCredentials,legacyApi,cancellationToken);
             if(bridged)
             {
               ConfigureFolderBranding();
               ConfigureAutoStart();
               CreateDesktopShortcut();
               ShowConnectedState(savedCredentials.DeviceName);
               return;
             }
           }
           // The "postgres" client reads update status first, so an assigned release can launch
           // even before the drive itself becomes active.
           if(startupApi is PostgresAgentApi)
           {
             var heat=await AgentConnection.ReadUpdateHeartbeatAsync(startupApi,cancellationToken);
             _lastUpdateHeartbeat=DateTime.UtcNow;
             if(heat.Ok&&heat.Status=="active")
             {
               _credentials=savedCredentials;
               // A launched update closes the form, so returning here also ends reconnection.
               if(await TryLaunchAutomaticUpdateAsync(savedCredentials,heat,cancellationToken))return;
             }
             // The drive may not be active yet. Keep waiting on this
             // status-only path.
             if(heat.ControlOnly)
             {
               SetStatus("เชื่อมต่อระบบอัปเดตแล้ว กำลังรอไดรฟ์พร้อมใช้งาน",false);
               await Task.Delay(_autoConnectRetryDelay,cancellationToken);continue;
             }
           }
           var heartbeat=await startupApi.HeartbeatAsync(cancellationToken);
           // An invalid token or a revoked device ends automatic retries: the saved credentials
           // are erased and the old device name is put back in the box for a new enrollment.
           if(heartbeat.Error is "invalid_device_token"or "device_revoked"||heartbeat.Status=="revoked")
           {
             _deviceName.Text=savedCredentials.DeviceName;
             _credentials=null;
             SecretStore.ClearCredentials();

             SetStatus("การเชื่อมต่อเดิมถูกยกเลิก กรุณากรอกรหัสเพื่อเชื่อมต่อใหม่",false);
             _connect.Enabled=true;
             _connect.Text="เชื่อมต่อไดรฟ์";
             ShowWindow();
             return;
           }
           if(!heartbeat.Ok)
           {
             // Other failures keep the saved device and retry automatically.
             SetStatus("รอตรวจสอบการเชื่อมต่อเดิมอีกครั้งอัตโนมัติ",false);
             await Task.Delay(_autoConnectRetryDelay,cancellationToken);continue;
           }

           // When the server still needs a mode, CompleteInitialModeAsync picks and verifies one
           // and hands back the verified heartbeat; any failure there throws and is retried by the
           // catch below.
           if(heartbeat.ModeSelectionRequired)
           {
             _credentials=savedCredentials;
             var modeReady=await CompleteInitialModeAsync(savedCredentials,heartbeat,cancellationToken);
             if(modeReady==null)return;
             heartbeat=modeReady;
           }
           // Refresh the centrally assigned release as soon as the control
           // channel reports an active drive.
           if(await TryLaunchAutomaticUpdateAsync(savedCredentials,heartbeat,cancellationToken))
             return;

           // An inactive drive is not an error; the loop waits and asks again.
           if(heartbeat.Status!="active")
           {
             SetStatus("เชื่อมต่อได้แล้วแต่ยังไม่พร้อม ใช้เวลาซ่อมสถานะอัตโนมัติ",false);
             await Task.Delay(_autoConnectRetryDelay,cancellationToken);continue;
           }

           // The bridge is requested a second time once the drive is active, since the first
           // request before the heartbeat may have returned no grant.
           if(startupApi is ApiClient readyLegacyApi)
           {
             // The bridge is idempotent, so try it again once the server
             // reports an active drive.
             if(await TryControlPlaneBridgeAsync(savedCredentials,readyLegacyApi,cancellationToken))
             {
               ConfigureFolderBranding();
               ConfigureAutoStart();
               CreateDesktopShortcut();
               ShowConnectedState(savedCredentials.DeviceName);
               return;
             }
           }
           // Credentials are published before StartSync because it refuses to run without them,
           // and cleared again if the engine cannot start.
           _credentials=savedCredentials;
           // The quota is pushed before mounting so the new drive reports the server's size from
           // the start.
           DriveMount.UpdateQuota(heartbeat.QuotaBytes,heartbeat.UsedBytes);
           if(!StartSync(heartbeat.StorageMode,out var error))
           {
             _credentials=null;
             SetStatus(error+" — ลองอัตโนมัติอีกครั้ง",false);
             await Task.Delay(_autoConnectRetryDelay,cancellationToken);continue;
           }
           ConfigureFolderBranding();

           ConfigureAutoStart();
           CreateDesktopShortcut();
           ShowConnectedState(_credentials.DeviceName);
           return;
         }
         catch(Exception ex) when(ex is not OperationCanceledException)
         {
           // The token is kept; the next retry uses it again.
           SetStatus("เชื่อมต่ออัตโนมัติไม่สำเร็จ: "+ex.Message+" (กำลังลองใหม่)",false);
           await Task.Delay(_autoConnectRetryDelay,cancellationToken);continue;
         }
       }
     }
     catch(OperationCanceledException){}
     catch
     {
       _connect.Enabled=true;
       _connect.Text="เชื่อมต่อไดรฟ์";
     }
   }

   /// <summary>
   /// Resumes a team setup recorded on disk. It returns true when the request completed or setup
   /// credentials already exist, so the caller continues to the saved-credential path, and false
   /// when the user must correct the code or inspect the stored request. Transient server errors
   /// wait ten seconds and retry in the loop.
   /// </summary>
   async Task<bool> RecoverPendingTeamSetupAsync(CancellationToken ct)
   {
     // Clears any rejection left from an earlier attempt so a stale one cannot be applied to a new
     // code.
     _pendingSetupCodeRejection=null;
     while(!ct.IsCancellationRequested)
     {
       try
       {
         SetStatus("กำลังทำคำขอเชื่อมต่อเดิมต่อ…",true);
         var recoveryStore=new PendingTeamSetupStore(SecretStore.DirectoryPath);
         using var registration=new TeamEnrollmentProtocol(AppConfig.EnrollmentOrigin);
         // ResumeAsync receives callbacks to read and save the setup credentials, to check that
         // the local state is still fresh for a given path, and to perform the registration.
         var recovered=await TeamSetupRecovery.ResumeAsync(
               recoveryStore,AppConfig.EnrollmentOrigin,
               SecretStore.ReadSetupCredentials,
               credentials=>SecretStore.SaveInitialCredentials(credentials),
               path=>TeamSetupRecovery.AssertFreshLocalState(SecretStore.DirectoryPath,path),
               registration.RegisterAsync,ct);
         // A null result leaves the name box unchanged; ReadOnly is reset because a rejected code
         // locks the box below.
         if(recovered!=null)_deviceName.Text=recovered.DeviceName;
         _deviceName.ReadOnly=false;
         return true;
       }
       catch(OperationCanceledException) when(ct.IsCancellationRequested)
       {
         throw;
       }
       catch(Exception ex)
       {
         try
         {
           // If setup credentials were saved, registration already got through, so loading
           // continues with them; a failure to read them is ignored and the error is classified as
           // usual.
           if(SecretStore.ReadSetupCredentials()!=null)
           {
             SetStatus("เก็บคำขอที่ค้างไว้ โดยใช้การเชื่อมต่อเดิมต่อ",false);
             return true;
           }
         }
         catch(Exception) {}
         // A rejected code that matches the stored request locks the device name and clears the
         // code box; ConnectClicked then stores the corrected code through
         // _pendingSetupCodeRejection.
         if(ex is TeamSetupCodeRejectedException rejected)
         {
           var store=new PendingTeamSetupStore(SecretStore.DirectoryPath);
           var pending=store.Load();
           if(pending!=null&&rejected.Matches(pending))
           {
             _pendingSetupCodeRejection=rejected;
             _deviceName.Text=pending.DeviceName;
             _deviceName.ReadOnly=true;
             _code.Clear();
             _connect.Enabled=true;_connect.Text="แก้รหัสและลองต่อ";
             SetStatus(rejected.Message,false);
             ShowWindow();
             return false;
           }
         }
         // Transient failures are cancellations not requested by the token and HTTP errors without
         // a status code (no response at all) or with 408, 500, 502, 503 or 504; for example a 403
         // stops and waits for the user.
         if(ex is OperationCanceledException
             ||ex is HttpRequestException{StatusCode:null or HttpStatusCode.RequestTimeout or HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout})
         {
           SetStatus("คำขอเดิมยังอยู่ กำลังรอเซิร์ฟเวอร์แล้วจะลองต่ออัตโนมัติ",false);
           await Task.Delay(_autoConnectRetryDelay,ct);
         }
         else
         {
           SetStatus("ยังทำคำขอเดิมต่อไม่ได้ ระบบเก็บบัญชีและงานเดิมไว้ให้ตรวจสอบ",false);
           _connect.Enabled=true;_connect.Text="ลองทำคำขอเดิมต่อ";
           ShowWindow();
           return false;
         }
       }
     }
     // Reached only when the token is cancelled; false stops the caller's loading.
     return false;
   }

   /// <summary>
   /// Moves a legacy device to the "postgres" control plane and starts a cloud-only engine on it.
   /// It returns false without touching anything when the server offers no grant or the local
   /// preflight is not ready. Once the transaction begins, any failure tears down what was started
   /// and restores the legacy credentials and mode state.
   /// </summary>
   async Task<bool> TryControlPlaneBridgeAsync(DeviceCredentials legacy,ApiClient legacyApi,CancellationToken cancellationToken)
   {
     var bridge=await legacyApi.RequestControlPlaneBridgeAsync(cancellationToken);
     if(bridge==null)return false;
     var grant=new ControlPlaneBridgePreflight.Grant(bridge.DeviceId,bridge.PlanDigest,bridge.BootstrapRevision,bridge.ControlPlane,bridge.StorageMode);
     var preflight=ControlPlaneBridgePreflight.Inspect(legacy,grant,_driveModeState.FilePath,CloudOnlyEngine.DefaultStateRoot,true);
     if(!preflight.Ready)return false;
     var transaction=ControlPlaneBridgeTransaction.Begin(legacy,preflight,SecretStore.DirectoryPath);
     // Persist the switched connection before starting the drive. If any
     // local or network step fails, the legacy account is restored.
     var bridged=new DeviceCredentials{DeviceId=legacy.DeviceId,DeviceName=legacy.DeviceName,Token=legacy.Token,ServerBaseUrl=legacy.ServerBaseUrl,SyncPath=legacy.SyncPath,ControlPlane="postgres"};
     try
     {
       // The switched credentials are saved before marking the transaction, and both happen before
       // the drive starts, so a crash here still leaves a recoverable record.
       SecretStore.SaveCredentials(bridged);transaction.MarkCredentialsSwitched();
       using var bridgedApi=new PostgresAgentApi(bridged);
       var heartbeat=await bridgedApi.HeartbeatAsync(cancellationToken);
       // The switch is accepted only for an active cloud_only drive whose read, upload and
       // read-window protocols are each exactly 1; anything else throws into the rollback.
       if(!heartbeat.Ok||heartbeat.Status!="active"||heartbeat.StorageMode!="cloud_only"
           ||heartbeat.OnlineReadProtocol!=1||heartbeat.DirectUploadProtocol!=1||heartbeat.DirectReadWindowProtocol!=1)
         throw new IOException("PostgreSQL online drive is not fully enabled");
       _credentials=bridged;DriveMount.UpdateQuota(heartbeat.QuotaBytes,heartbeat.UsedBytes);
       // Passing false ignores the locally remembered mode and forces cloud_only on the bridged
       // drive.
       if(!StartSync("cloud_only",out var error,false))throw new IOException(error);
       SetStatus("เปลี่ยนระบบควบคุมไดรฟ์แล้ว กำลังตรวจรายการไฟล์ก่อนเปิดไดรฟ์",true);return true;
     }
     catch
     {
       // Roll back any attempted switch to the retained legacy
       // credential and mode state.
       DriveMount.Dispose();_syncEngine?.Dispose();_syncEngine=null;_credentials=null;
       transaction.RollbackToLegacy(bridged,_driveModeState,credentials=>SecretStore.SaveCredentials(credentials));
       return false;
     }
   }

   /// <summary>
   /// Handles the connect button in order: a pending team setup, setup credentials left by an
   /// interrupted registration, saved credentials whose reconnect stopped early, then validation of
   /// the typed code and name, a login after a deliberate disconnect, and finally a fresh
   /// enrollment.
   /// </summary>
   async void ConnectClicked(object? sender,EventArgs e)
   {
     try{
     if(_syncEngine==null&&PendingTeamSetupStore.Exists(SecretStore.DirectoryPath))
     {
       if(_pendingSetupCodeRejection is {} rejection)
       {
         // The corrected code must be 4 to 32 digits; \A and \z anchor the whole trimmed text.
         if(!System.Text.RegularExpressions.Regex.IsMatch(_code.Text.Trim(),@"\A[0-9]{4,32}\z"))
         {
           SetStatus("กรอกรหัสตัวเลข 4–32 หลัก",false);return;
         }
         // The corrected code is written into the stored request before loading restarts, and the
         // restarted loading resumes that request.
         new PendingTeamSetupStore(SecretStore.DirectoryPath).CorrectRejectedCode(rejection,_code.Text.Trim());
         _pendingSetupCodeRejection=null;
       }
       LoadExistingDevice();return;
     }
     // Setup credentials saved before an interruption are adopted without registering again.
     if(_syncEngine==null&&SecretStore.ReadSetupCredentials() is {} recovered&&!SecretStore.IsDisconnected())
     {
       _credentials=recovered;
       LoadExistingDevice();return;
     }
     }
     catch(Exception)
     {
       // A failure reading the stored request keeps all data and, because it returns early, never
       // starts a second registration.
       _pendingSetupCodeRejection=null;
       _connect.Text="ลองทำคำขอเดิมต่อ";
       SetStatus("อ่านคำขอเชื่อมต่อเดิมไม่ได้ ระบบเก็บข้อมูลไว้และยังไม่ลงทะเบียนซ้ำ",false);
       return;
     }

     // Saved credentials may be ready even when an earlier reconnect
     // attempt stopped before mounting. Resume without asking for the code.
     if(_credentials!=null&&_syncEngine==null&&!SecretStore.IsDisconnected())
     {
       _connect.Enabled=false;
       // Passing CancellationToken.None means a later LoadExistingDevice call cannot cancel this
       // particular attempt.
       await TryReconnectExistingDeviceAsync(CancellationToken.None);
       return;
     }

     var code=_code.Text.Trim();var name=_deviceName.Text.Trim();
     // Two code forms are accepted: an enrollment code of 4 to 32 digits, or a legacy code of a
     // fixed prefix followed by two four-hex-digit groups, in any letter case.
     var usesEnrollmentCode=System.Text.RegularExpressions.Regex.IsMatch(code,@"^[0-9]{4,32}$");
     var usesLegacyCode=System.Text.RegularExpressions.Regex.IsMatch(code,@"^VELTEMEX-[A-F0-9]{4}-[A-F0-9]{4}$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
     if((!usesEnrollmentCode&&!usesLegacyCode)||string.IsNullOrWhiteSpace(name)){SetStatus("กรอกรหัสตัวเลข 4–32 หลักและชื่อเครื่อง",false);return;}

     // After Disconnect, the saved device is reconnected without creating
     // a new device id.
     if(SecretStore.IsDisconnected()&&SecretStore.LoadCredentials() is {} saved)
     {
       // ReconnectDeviceAsync accepts only the digit form, so a legacy-form code is refused there.
       await ReconnectDeviceAsync(saved,code,name);
       return;
     }

     // A pre-existing sync folder is used only when it is empty; this
     // prevents collisions with the user's data.
     string syncPath;
     // Select reports a missing drive location with DirectoryNotFoundException, whose message is
     // shown as is.
     try{syncPath=LocalSyncPath.Select();}catch(DirectoryNotFoundException ex){SetStatus(ex.Message,false);return;}
     // An existing folder counts as empty when it holds nothing or only a desktop.ini entry; any
     // other entry stops enrollment.
     if(Directory.Exists(syncPath)&&Directory.EnumerateFileSystemEntries(syncPath).Any(path=>!Path.GetFileName(path).Equals("desktop.ini",StringComparison.OrdinalIgnoreCase)))
     {
       SetStatus("พบข้อมูลเดิมใน "+syncPath+" ระบบหยุดเพื่อป้องกันข้อมูลชนกัน",false);return;
     }

     _connect.Enabled=false;SetStatus("กำลังตรวจสอบรหัสและสร้างไดรฟ์…",true);
     // stage is reassigned before each phase so the catch can prefix the error with the step that
     // failed.
     string stage="เตรียมไดรฟ์ในเครื่องไม่สำเร็จ: ";
     try{
       stage="เชื่อมต่อเซิร์ฟเวอร์ไม่ได้: ";
       if(usesEnrollmentCode)
       {
         // A digit code is first probed for its control plane; for "postgres" the local state is
         // checked, the request is recorded as a pending team setup, and LoadExistingDevice
         // carries out the registration through RecoverPendingTeamSetupAsync.
         using var discovery=new EnrollmentRouteProbe(AppConfig.EnrollmentOrigin);
         if(await discovery.ResolveAsync(code,CancellationToken.None)==EnrollmentControlPlane.Postgres)
         {
           TeamSetupRecovery.AssertFreshLocalState(SecretStore.DirectoryPath,syncPath);
           new PendingTeamSetupStore(SecretStore.DirectoryPath).Begin(AppConfig.EnrollmentOrigin,name,code,syncPath);
           LoadExistingDevice();return;
         }
       }
       using var api=new ApiClient(AppConfig.EnrollmentOrigin);
       var enrollment=await api.EnrollAsync(code,name,CancellationToken.None);
       if(!enrollment.Ok){
         // Known server error codes map to specific messages; any other error gets the generic
         // message.
         var message=enrollment.Error switch{"duplicate_device_name"=>"ชื่อเครื่องนี้ถูกใช้แล้ว","invalid_or_expired_code"=>"รหัสไม่ถูกต้องหรือหมดอายุแล้ว","enrollment_rate_limited"=>"ลองรหัสหลายครั้งเกินไป กรุณารอ 15 นาที",_=>"เชื่อมต่อไม่สำเร็จ กรุณาตรวจสอบรหัส"};
         SetStatus(message,false);return;}
       // An unknown control plane is refused before any credential is written.
       if(enrollment.ControlPlane is not ("legacy" or "postgres"))throw new InvalidDataException("เซิร์ฟเวอร์ส่งรูปแบบการเชื่อมต่อที่ไม่รู้จัก");
       _credentials=new(){DeviceId=enrollment.DeviceId,DeviceName=name,Token=enrollment.DeviceToken,ServerBaseUrl=AppConfig.EnrollmentOrigin,SyncPath=syncPath,ControlPlane=enrollment.ControlPlane,DriveId=enrollment.DriveId};
       stage="บันทึกการเชื่อมต่อในเครื่องไม่สำเร็จ: ";
       // Credentials, the connected flag, auto-start and an empty sync state are saved before the
       // first heartbeat, so a later failure leaves a device the catch below can hand to automatic
       // reconnection.
       SecretStore.SaveCredentials(_credentials);SecretStore.SetDisconnected(false);ConfigureAutoStart();SecretStore.SaveState(new SyncState());
       using var enrolledApi=AgentConnection.CreateApi(_credentials);var heartbeat=await enrolledApi.HeartbeatAsync(CancellationToken.None);
       if(!heartbeat.Ok||heartbeat.Status!="active")throw new IOException("ยังตรวจสอบพื้นที่ไม่ได้ กรุณาเปิดโปรแกรมใหม่");
       if(heartbeat.ModeSelectionRequired)
       {
         var modeReady=await CompleteInitialModeAsync(_credentials,heartbeat,CancellationToken.None);
         if(modeReady==null)return;heartbeat=modeReady;
       }
       if(await TryLaunchAutomaticUpdateAsync(_credentials,heartbeat,CancellationToken.None))
         return;
       DriveMount.UpdateQuota(heartbeat.QuotaBytes,heartbeat.UsedBytes);
       if(!StartSync(heartbeat.StorageMode,out var syncError))throw new IOException(syncError);
       ConfigureFolderBranding();
       ConfigureAutoStart();CreateDesktopShortcut();ShowConnectedState(name);
     }catch(Exception ex){SetStatus(stage+ex.Message,false);if(SecretStore.LoadCredentials()!=null&&!SecretStore.IsDisconnected())LoadExistingDevice();}
     finally{_connect.Enabled=_syncEngine==null;}
   }

  // Choose the default drive mode on first connection and continue only
  // after the server reports that mode as active.
  async Task<HeartbeatResponse?> CompleteInitialModeAsync(
      DeviceCredentials credentials,HeartbeatResponse heartbeat,CancellationToken ct)
  {
    // A heartbeat that needs no mode choice is passed through unchanged.
    if(!heartbeat.ModeSelectionRequired)return heartbeat;
    var selectedMode=InitialDriveModePolicy.SelectDefault(heartbeat.SupportedStorageModes);
    SetStatus("กำลังเตรียมไดรฟ์ไม่ซิง…",true);
    AgentConnection.RequireStorageMode(credentials,selectedMode);
    // The choice is sent with the legacy client built from the server URL and token, with a flag
    // telling it whether the device uses the "postgres" control plane.
    using var setupApi=new ApiClient(credentials.ServerBaseUrl,credentials.Token);
    IAgentApi? api=null;
    try
    {
      await setupApi.ChooseInitialModeAsync(
          selectedMode,AgentConnection.IsPostgres(credentials),ct);
      api=AgentConnection.CreateApi(credentials);
      var verified=await api.HeartbeatAsync(ct);
      // A fresh heartbeat must show an active drive in exactly the selected mode; otherwise the
      // method throws while the saved connection stays in place.
      if(!verified.Ok||verified.Status!="active"
          ||verified.ModeSelectionRequired
          ||verified.StorageMode!=selectedMode)
      {
        throw new IOException(
            "ยังตรวจสอบรูปแบบไดรฟ์ไม่ได้ ระบบเก็บการเชื่อมต่อไว้ให้ลองต่อได้");
      }
      // The verified mode is remembered locally; StartSync later reads it back through
      // _driveModeState.Resolve.
      _driveModeState.Save(credentials,verified.StorageMode);
      return verified;
    }
    finally{api?.Dispose();}
  }

  /// <summary>
  /// Marks the device connected, starts update polling and enables disconnect. A hidden startup
  /// restores opacity but hides the form, so it stays in the tray; otherwise the success screen
  /// shows and is hidden after two seconds.
  /// </summary>
  void ShowConnectedState(string name)
  {
     SecretStore.SetDisconnected(false);_automaticUpdateTimer.Start();_disconnectMenuItem.Enabled=true;

     if(_startupHidden)
     {
       _startupHidden=false;
       Opacity=1;
       SetStatus(_storageMode=="cloud_only"?"Cloud-only เชื่อมต่อและทำงานเบื้องหลังแล้ว":"เชื่อมต่อและซิงก์เบื้องหลังแล้ว",true);
       Hide();
       return;
     }
     // A newer success screen cancels the previous hide timer so only the latest one hides the
     // form.
     _successHideCancellation?.Cancel();
     _successHideCancellation?.Dispose();
     _successHideCancellation=new CancellationTokenSource();
     if(_logo!=null)_logo.Visible=false;
     _successGraphic.Visible=true;
     _successGraphic.BringToFront();
     _heading.Text="เชื่อมต่อสำเร็จ";
     _description.Text="เครื่อง "+name+" · ไดรฟ์ Veltemex Cloud2You (J:) · "
       +(_storageMode=="cloud_only"?"Cloud-only":"ซิงก์สองทาง");
     _code.Visible=false;
     _deviceName.Visible=false;
     _connect.Visible=false;
     // Controls[0] is the table layout added in the constructor; the two field labels are found by
     // their text because they have no fields.
     foreach(Control ch in Controls[0].Controls)
     {if(ch is Label l)if(l.Text=="รหัสเชื่อมต่อ"||l.Text=="ชื่อเครื่อง")l.Visible=false;}
     _openFolder.Visible=false;
     SetStatus(_storageMode=="cloud_only"?"พร้อมใช้งานแล้ว · ไฟล์จริงเก็บบนเซิร์ฟเวอร์และโหลดเมื่อเปิด":"พร้อมใช้งานแล้ว · ระบบจะซิงก์ต่อในเบื้องหลัง",true);
     // The hide task is not awaited; it handles its own cancellation.
     HideAfterConnectionSuccessAsync(_successHideCancellation.Token);
   }

   async void AutomaticUpdateTick(object? sender,EventArgs e)
   {
     // Three gates apply: no credentials or a disconnected device, an update already started, or
     // another check still awaiting. The interlocked exchange stops timer ticks from overlapping
     // across awaits.
     if(_credentials==null||SecretStore.IsDisconnected()
         ||Volatile.Read(ref _automaticUpdateStarted)!=0
         ||Interlocked.Exchange(ref _automaticUpdateCheckRunning,1)!=0)
       return;
     try
     {
       // A verified update already exists; wait until the local drive
       // reaches a clean safe point.
       if(_pendingAutomaticUpdate is {} pending)
       {
         // Before launching a ready package, status older than ten seconds is read again with an
         // 8-second deadline; the pending update is dropped if the drive is no longer active, the
         // release is no longer newer, or the server assigned a different command.
         if(_pendingUpdatePackageReady&&DateTime.UtcNow-_lastUpdateHeartbeat>TimeSpan.FromSeconds(10))
         {
           using var freshControl=AgentConnection.CreateApi(_credentials);using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
           var latest=await AgentConnection.ReadUpdateHeartbeatAsync(freshControl,deadline.Token);_lastUpdateHeartbeat=DateTime.UtcNow;
           if(!latest.Ok||latest.Status!="active"||!AutomaticUpdate.IsNewer(latest.ClientUpdate)||latest.ClientUpdate.CommandId!=pending.CommandId)
           {ResetPendingUpdate();return;}
         }
         // After more than 30 seconds of pause with the engine at a boundary but a mounted drive
         // that cannot begin a transition, work resumes and the ready flag is cleared; for example
         // 31 seconds paused with a file held open on the drive qualifies, 29 seconds does not.
         if(_pendingUpdatePackageReady&&_updatePauseStarted!=DateTime.MinValue
             &&ShouldResumeForOpenDocument(_syncEngine is IUpdateParticipant open&&open.CanPrepareUpdate,
                 DriveMount.IsMounted,DriveMount.CanBeginTransition,DateTime.UtcNow-_updatePauseStarted))
         {ResumeUpdateWork();_pendingUpdatePackageReady=false;SetAutomaticUpdateTimer(fast:false);return;}
         // A ready package with a busy drive switches polling to 250 ms so the launch follows the
         // first safe point closely.
         if(ShouldWaitForLocalUpdate(_pendingUpdatePackageReady,ReadyForUpdate()))
         {SetAutomaticUpdateTimer(fast:true);return;}
         // Otherwise the pending command is attempted again, which also re-runs the download path
         // after the ready flag was cleared.
         await TryLaunchAutomaticUpdateCommandAsync(
             _credentials,pending,CancellationToken.None);return;
       }

       // Ordinary status polling stays at the ten-second cadence.
       if(DateTime.UtcNow-_lastUpdateHeartbeat<TimeSpan.FromMilliseconds(NormalUpdatePollMilliseconds))return;
       using var api=AgentConnection.CreateApi(_credentials);
       using var checkDeadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
       var heartbeat=await AgentConnection.ReadUpdateHeartbeatAsync(api,checkDeadline.Token);
       _lastUpdateHeartbeat=DateTime.UtcNow;
       await TryLaunchAutomaticUpdateAsync(
           _credentials,heartbeat,CancellationToken.None);
     }
     catch
     {
       // Any failure drops the pending update and returns polling to the normal interval.
       ResetPendingUpdate();
     }
     finally{Interlocked.Exchange(ref _automaticUpdateCheckRunning,0);}
   }

   Task<bool> TryLaunchAutomaticUpdateAsync(
       DeviceCredentials credentials,HeartbeatResponse heartbeat,
       CancellationToken cancellationToken)
     => TryLaunchAutomaticUpdateAsync(credentials,
         UpdateControlState.FromHeartbeat(heartbeat),cancellationToken);

   /// <summary>
   /// Records the command the heartbeat assigns and tries to launch it; an inactive drive or a
   /// release that is not newer clears any pending update and returns false.
   /// </summary>
   async Task<bool> TryLaunchAutomaticUpdateAsync(
       DeviceCredentials credentials,UpdateControlState heartbeat,
       CancellationToken cancellationToken)
   {
     if(!heartbeat.Ok||heartbeat.Status!="active"
         ||!AutomaticUpdate.IsNewer(heartbeat.ClientUpdate))
     {
       ResetPendingUpdate();return false;
     }
     // Keep the command itself so a later check can launch it once the
     // drive is ready.
     _pendingAutomaticUpdate=heartbeat.ClientUpdate;
     return await TryLaunchAutomaticUpdateCommandAsync(
         credentials,heartbeat.ClientUpdate,cancellationToken);
   }

   async Task<bool> TryLaunchAutomaticUpdateCommandAsync(
       DeviceCredentials credentials,ClientUpdateCommand command,
       CancellationToken cancellationToken)
   {
     // No attempt starts during a mode switch, while the retry schedule says wait, or when another
     // launch has already claimed _automaticUpdateStarted through CompareExchange.
     if(_switchingStorageMode
         ||!_updateRetry.CanAttempt(command,DateTime.UtcNow)
         ||Interlocked.CompareExchange(ref _automaticUpdateStarted,1,0)!=0)
       return false;
     // Polling stops during the attempt; the finally block restarts it whenever the update did not
     // launch.
     _automaticUpdateTimer.Stop();
     bool launched=false;
     using var updateCancellation=
         CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
     try
     {
       _automaticUpdateCancellation=updateCancellation;
       // The updater receives a status callback that is ignored once the form is going away, plus
       // hooks to prepare the drive, test readiness, release preparation and request a work pause,
       // and the holder for the verified package.
       var outcome=await AutomaticUpdate.DownloadAndLaunchAsync(
           credentials,command,
           message=>{
             if(!IsDisposed&&!Disposing)SetStatus(message,true);
           },updateCancellation.Token,
           PrepareForUpdateAsync,ReadyForUpdate,ReleaseUpdatePreparation,
           RequestUpdateWorkPause,_verifiedUpdatePackage);
       _updateRetry.Record(outcome,DateTime.UtcNow);
       launched=outcome==UpdateAttemptOutcome.Launched;
       // Ready keeps the command and marks its package waiting; Superseded and NotNewer discard
       // it; any other outcome keeps the command for the retry schedule.
       if(outcome==UpdateAttemptOutcome.Ready)_pendingUpdatePackageReady=true;
       else if(outcome is UpdateAttemptOutcome.Superseded
           or UpdateAttemptOutcome.NotNewer)
         ResetPendingUpdate();
     }
     finally
     {
       _automaticUpdateCancellation=null;
       // When nothing launched, the drive transition and applying flag are released, a new attempt
       // is allowed, and polling restarts, fast if a package is waiting.
       if(!launched)
       {
         ReleaseUpdatePreparation();
         Interlocked.Exchange(ref _automaticUpdateStarted,0);
         if(_credentials!=null&&!IsDisposed&&!Disposing
             &&!SecretStore.IsDisconnected())
           SetAutomaticUpdateTimer(fast:_pendingUpdatePackageReady);
       }
     }
     if(!launched)return false;
     // A launched update closes the form with _allowExit set, so OnFormClosing unmounts the drive
     // and disposes the engine.
     _allowExit=true;Close();return true;
   }

   /// <summary>
   /// Sets the polling interval only when it differs and starts the timer if it is stopped.
   /// </summary>
   void SetAutomaticUpdateTimer(bool fast)
   {
     int wanted=AutomaticUpdateTimerInterval(fast);
     if(_automaticUpdateTimer.Interval!=wanted)
       _automaticUpdateTimer.Interval=wanted;
     if(!_automaticUpdateTimer.Enabled)_automaticUpdateTimer.Start();
   }

   /// <summary>
   /// True only when a package waits and the drive is not ready; for example (true, false) waits
   /// while (false, false) does not.
   /// </summary>
   internal static bool ShouldWaitForLocalUpdate(
       bool packageReady,bool readyForUpdate)
     => packageReady&&!readyForUpdate;

   internal static int AutomaticUpdateTimerInterval(bool fast)
     => fast ? ReadyUpdatePollMilliseconds : NormalUpdatePollMilliseconds;

   /// <summary>
   /// All four must hold; for example a boundary-reached, mounted drive that cannot transition
   /// resumes after 31 seconds but not after 30.
   /// </summary>
   internal static bool ShouldResumeForOpenDocument(
       bool atBoundary,bool mounted,bool canTransition,TimeSpan pausedFor)
     => atBoundary&&mounted&&!canTransition&&pausedFor>TimeSpan.FromSeconds(30);

   /// <summary>
   /// Blocks updates while the form is closing, a mode switch runs, legacy cleanup is unfinished or
   /// a retired engine's worker is still running. Without an engine the drive must be unmounted; an
   /// update-aware engine must be able to prepare and the drive must be unmounted or able to begin
   /// a transition; other engines use their mode-switch readiness.
   /// </summary>
   bool ReadyForUpdate()
   {
     if(IsDisposed||Disposing||_switchingStorageMode
         ||_legacyCleanupTask is {IsCompleted:false}
         ||_retiredSyncEngine is {WorkerStopped:false})
       return false;
     if(_syncEngine==null)return !DriveMount.IsMounted;
     if(_syncEngine is IUpdateParticipant participant)
       return participant.CanPrepareUpdate
           &&(!DriveMount.IsMounted||DriveMount.CanBeginTransition);
     return _syncEngine.CanSwitchStorageMode;
   }

   /// <summary>
   /// Only the first request records the time, so repeated requests do not restart the 30-second
   /// count.
   /// </summary>
   void RequestUpdateWorkPause()
   {
     if(_updatePauseStarted==DateTime.MinValue)
       _updatePauseStarted=DateTime.UtcNow;
     _legacyCleanupCancellation?.Cancel();
     (_syncEngine as IUpdateParticipant)?.RequestUpdatePause();
   }

   /// <summary>
   /// Resumes the engine only if a pause was actually recorded, then clears the pause time.
   /// </summary>
   void ResumeUpdateWork()
   {
     if(_updatePauseStarted!=DateTime.MinValue)
       (_syncEngine as IUpdateParticipant)?.ResumeAfterUpdate();
     _updatePauseStarted=DateTime.MinValue;
   }

   /// <summary>
   /// Drops everything about the pending update, including the verified package, and returns
   /// polling to the normal interval unless the form is closing.
   /// </summary>
   void ResetPendingUpdate()
   {
     ResumeUpdateWork();
     _pendingAutomaticUpdate=null;_pendingUpdatePackageReady=false;
     _verifiedUpdatePackage.Dispose();
     if(!IsDisposed && !Disposing)
       SetAutomaticUpdateTimer(fast:false);
   }

   /// <summary>
   /// Undoes PrepareForUpdateAsync: cancels the drive transition and clears the applying flag.
   /// </summary>
   void ReleaseUpdatePreparation()
   {
     DriveMount.CancelTransition();
     Interlocked.Exchange(ref _automaticUpdateApplying,0);
   }

   /// <summary>
   /// Gets the drive to a state where the update can replace the program. The applying flag is set
   /// before awaiting so ReconcileOnlineMount stays out, and a mounted drive must begin a
   /// transition. On true both stay held for the update; every false or thrown path releases them.
   /// </summary>
   async Task<bool> PrepareForUpdateAsync(CancellationToken token)
   {
     token.ThrowIfCancellationRequested();
     if(!ReadyForUpdate())return false;
     Interlocked.Exchange(ref _automaticUpdateApplying,1);
     var engine=_syncEngine;
     if(engine==null)return !DriveMount.IsMounted;
     if(DriveMount.IsMounted&&!DriveMount.TryBeginTransition())
     {
       ReleaseUpdatePreparation();
       return false;
     }
     try
     {
       if(engine is IUpdateParticipant participant)
       {
         if(await participant.PrepareUpdateAsync(token)
             &&ReferenceEquals(engine,_syncEngine))return true;
         ReleaseUpdatePreparation();
         return false;
       }
       if(await engine.PrepareForStorageModeSwitchAsync(token)
           &&ReferenceEquals(engine,_syncEngine)&&ReadyForUpdate())return true;
     }
     catch
     {
       ReleaseUpdatePreparation();throw;
     }
     ReleaseUpdatePreparation();
     return false;
   }

   /// <summary>
   /// Waits two seconds on the success screen before hiding; a newer success screen or a closed
   /// form cancels or skips the hide.
   /// </summary>
   async Task HideAfterConnectionSuccessAsync(CancellationToken cancellationToken)
   {
     try
     {
       await Task.Delay(TimeSpan.FromSeconds(2),cancellationToken);
       if(!cancellationToken.IsCancellationRequested&&!IsDisposed)
         Hide();
     }
     catch(OperationCanceledException){}
   }

   /// <summary>
   /// Logs a deliberately disconnected device in again with its saved id. The server must report
   /// the same control plane as saved, the new token and name are saved before the heartbeat, and
   /// any failure marks the device disconnected again so startup does not reconnect on its own.
   /// </summary>
   async Task ReconnectDeviceAsync(DeviceCredentials savedCredentials,string password,string deviceName)
   {
     if(!System.Text.RegularExpressions.Regex.IsMatch(password,@"^[0-9]{4,32}$")){SetStatus("กรอกรหัสตัวเลข 4–32 หลัก",false);return;}
     _connect.Enabled=false;SetStatus("กำลังเข้าสู่ระบบและเปิดไดรฟ์…",true);
     try{
       using var api=new ApiClient(savedCredentials.ServerBaseUrl);
       var reconnect=await api.ReconnectAsync(savedCredentials.DeviceId,deviceName,password,CancellationToken.None);
       if(!reconnect.Ok){
         var message=reconnect.Error switch{"login_rate_limited"=>"กรอกรหัสผิดหลายครั้ง กรุณารอ 15 นาที","device_not_active"=>"ผู้ดูแลพักหรือระงับเครื่องนี้อยู่",_=>"รหัสหรือชื่อเครื่องไม่ถูกต้อง"};
         SetStatus(message,false);return;
       }
       if(reconnect.ControlPlane is not ("legacy" or "postgres")
           ||!string.Equals(reconnect.ControlPlane,savedCredentials.ControlPlane,StringComparison.Ordinal))
         throw new InvalidDataException("รูปแบบระบบไดรฟ์เปลี่ยนไป กรุณาลงทะเบียนเครื่องใหม่อย่างปลอดภัย");
       savedCredentials.Token=reconnect.DeviceToken;savedCredentials.DeviceName=deviceName;
       SecretStore.SaveCredentials(savedCredentials);SecretStore.SetDisconnected(false);_credentials=savedCredentials;
       using var connectedApi=AgentConnection.CreateApi(savedCredentials);var heartbeat=await connectedApi.HeartbeatAsync(CancellationToken.None);
       if(!heartbeat.Ok||heartbeat.Status!="active")throw new IOException("ยังตรวจสอบการเชื่อมต่อไม่ได้");
       if(heartbeat.ModeSelectionRequired)
       {
         var modeReady=await CompleteInitialModeAsync(savedCredentials,heartbeat,CancellationToken.None);
         if(modeReady==null)return;heartbeat=modeReady;
       }
       DriveMount.UpdateQuota(heartbeat.QuotaBytes,heartbeat.UsedBytes);
       if(!StartSync(heartbeat.StorageMode,out var error))throw new IOException(error);
       ConfigureFolderBranding();
       ConfigureAutoStart();
       CreateDesktopShortcut();_deviceName.ReadOnly=false;ShowConnectedState(savedCredentials.DeviceName);
     }catch(Exception ex){SecretStore.SetDisconnected(true);SetStatus("เข้าสู่ระบบไม่สำเร็จ: "+ex.Message,false);}
     finally{_connect.Enabled=_syncEngine==null;}
   }

   /// <summary>
   /// Disconnects after a confirmation that defaults to No. The update and cleanup are stopped and
   /// the cleanup awaited, the disconnected flag is set before teardown so other loops see it, then
   /// the drive and engine are disposed. The server call is best-effort with a ten-second limit;
   /// the token is cleared locally regardless, while the device id and name stay for the next
   /// login.
   /// </summary>
   async Task DisconnectCurrentDeviceAsync()
   {
     if(_credentials==null||SecretStore.IsDisconnected())return;
     if(MessageBox.Show("ยกเลิกการเชื่อมต่อเครื่องนี้? ไดรฟ์ J: จะหายไปและต้องกรอกรหัสใหม่จึงจะใช้งานได้","Veltemex Cloud2You",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
     _automaticUpdateCancellation?.Cancel();
     var credentials=_credentials;_legacyCleanupCancellation?.Cancel();
     // Awaiting the cleanup means it has finished before the engine and credentials it uses are
     // torn down.
     if(_legacyCleanupTask!=null)await _legacyCleanupTask;
     SecretStore.SetDisconnected(true);
     _disconnectMenuItem.Enabled=false;
     _autoConnectCts?.Cancel();
     _driveBrowser?.Close();
     _driveBrowser=null;
     _openDriveWhenReady=false;
     HideTrayOverlay();_tray.Icon=_baseTrayIcon;_dynamicTrayIcon?.Dispose();_dynamicTrayIcon=null;
     DriveMount.Dispose();_syncEngine?.Dispose();_syncEngine=null;

     _trayQueueSnapshot.Clear();_trayActiveQueueTotal=0;
     _trayQueueTicker.Stop();

     // Clear shell badges immediately.
     try{ShellOverlayState.Publish(new Dictionary<string,SyncQueueSnapshot>(StringComparer.OrdinalIgnoreCase));}catch{}

     try
     {
       using var cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(10));
       using var api=AgentConnection.CreateLegacySession(credentials);
       await api.DisconnectAsync(cancellation.Token);
     }
     catch {}

     // An empty token means the next login must go through the code again.
     credentials.Token="";
     SecretStore.SaveCredentials(credentials);
     _credentials=credentials;
     ShowDisconnectedState(credentials);
   }

   /// <summary>
   /// Shows the login form for a known device; the name is read-only because the login reuses the
   /// saved device id.
   /// </summary>
   void ShowDisconnectedState(DeviceCredentials credentials)
   {
     _startupHidden=false;Opacity=1;ShowInTaskbar=true;if(_logo!=null)_logo.Visible=true;_successGraphic.Visible=false;
     _heading.Text="เข้าสู่ระบบไดรฟ์";
     _description.Text="ไดรฟ์ถูกยกเลิกการเชื่อมต่อ กรุณากรอกรหัสเพื่อใช้งานอีกครั้ง";
     _code.Clear();_code.Visible=true;
     _deviceName.Text=credentials.DeviceName;_deviceName.ReadOnly=true;_deviceName.Visible=true;
     _connect.Text="เข้าสู่ระบบใหม่";_connect.Enabled=true;_connect.Visible=true;
     _openFolder.Visible=false;
     foreach(Control ch in Controls[0].Controls)
     {if(ch is Label l)if(l.Text=="รหัสเชื่อมต่อ"||l.Text=="ชื่อเครื่อง")l.Visible=true;}
     SetStatus("ยังไม่ได้เชื่อมต่อ · ไดรฟ์ J: ถูกถอดออกแล้ว",false);
     ShowWindow();
   }

   /// <summary>
   /// Starts the engine for the resolved mode and wires its events. It returns true at once when an
   /// engine already runs. Online-only cloud engines are not mounted here; ReconcileOnlineMount
   /// mounts them once the drive is accessible. A failed mount returns false with the error, while
   /// a failed Start disposes everything and rethrows.
   /// </summary>
   bool StartSync(string storageMode,out string error,bool useRememberedMode=true)
   {
     error="";
     if(_credentials==null){error="ยังไม่มีข้อมูลการเชื่อมต่อ";return false;}
     if(_syncEngine!=null)return true;
     // A new engine gets a fresh chance at legacy cleanup.
     _legacyCleanupAttempted=false;_nextLegacyCleanupAt=DateTime.MinValue;
     // By default the locally remembered mode for these credentials can override the server's
     // value; passing false uses the given mode as is.
     _storageMode=useRememberedMode
         ? _driveModeState.Resolve(_credentials,storageMode)
           : StorageModes.Normalize(storageMode);_syncEngine=AgentConnection.CreateEngine(_credentials,_storageMode);
     // Cloud-only engines mount their cache folder; others mount the
     // sync folder.
     var mountPath=_syncEngine is CloudOnlyEngine cloudPath?
         cloudPath.CachePath:_credentials.SyncPath;
     // Pass the engine's filesystem hooks with the first mount.
     var filesystemHooks=_syncEngine as DokanNetMirror.IMirrorHooks;
     if(_syncEngine is not CloudOnlyEngine {OnlineOnly:true})
     {
       if(!DriveMount.EnsureMounted(out error,null,mountPath,
           filesystemHooks))
       {
         _syncEngine.Dispose();_syncEngine=null;return false;
       }
     }
     // Capacity changes go straight to the mount's quota; status messages are marshalled to the UI
     // thread.
     _syncEngine.CapacityChanged+=DriveMount.UpdateQuota;
     _syncEngine.StatusChanged+=(message,ok)=>BeginInvoke(new Action(()=>SetStatus(message,ok)));
     ISyncActivitySource activitySource=_syncEngine;
     if(_syncEngine is IUpdateParticipant permission)
     {
       // Update status pushed by the engine is ignored once that engine was replaced, credentials
       // are gone or an update launch has started; a different command first resets the pending
       // one, then a tick runs at once instead of waiting for the timer.
       permission.UpdateHeartbeat+=heartbeat=>
       {
         if(IsDisposed||Disposing||!IsHandleCreated)return;
         try{
           BeginInvoke(new Action(()=>{
             if(!ReferenceEquals(_syncEngine,activitySource)||_credentials==null)return;
             _lastUpdateHeartbeat=DateTime.UtcNow;
             if(Volatile.Read(ref _automaticUpdateStarted)!=0)return;
             if(!heartbeat.Ok||heartbeat.Status!="active"
                 ||!AutomaticUpdate.IsNewer(heartbeat.ClientUpdate))
             {ResetPendingUpdate();return;}
             if(_pendingAutomaticUpdate is {} pending
                 &&pending.CommandId!=heartbeat.ClientUpdate.CommandId)ResetPendingUpdate();
             _pendingAutomaticUpdate=heartbeat.ClientUpdate;
             AutomaticUpdateTick(null,EventArgs.Empty);
           }));}catch(InvalidOperationException){}
       };
     }
     activitySource.QueueSnapshotChanged+=()=>{
       if(!IsDisposed && IsHandleCreated && ReferenceEquals(_syncEngine,activitySource))
       {
         _activityRefreshPump.Request();
         // A queue change may mean the drive reached a safe point, so a waiting package switches
         // polling to 250 ms.
         if(_pendingUpdatePackageReady)BeginInvoke(new Action(()=>SetAutomaticUpdateTimer(fast:true)));
       }
     };
     _syncEngine.StorageModeChanged+=mode=>{
       if(!IsDisposed && IsHandleCreated)
       {
         // The engine's mode-change notice runs the switch on the UI thread.
         BeginInvoke(new Action(async()=>await SwitchStorageModeAsync(mode)));
       }
     };
     // The mode is saved only after the engine started successfully.
     try{_syncEngine.Start();_driveModeState.Save(_credentials,_storageMode);}
     catch{DriveMount.Dispose();_syncEngine.Dispose();_syncEngine=null;throw;}
     // When publishing the shell overlay state fails, the refresh pump is asked to run again.
     if(!PublishShellOverlayState())_activityRefreshPump.Request();
     if(_openDriveWhenReady) BeginInvoke(new Action(OpenRequestedDrive));
     return true;
   }

  // Change the device's storage mode without restarting the GUI.
  // The transition refuses to switch while unsynced work exists.
  async Task SwitchStorageModeAsync(string storageMode)
  {
    var nextMode=StorageModes.Normalize(storageMode);
    // A switch starts only when no switch, update launch or update pause is in progress, the mode
    // really changes and credentials exist.
    if(_switchingStorageMode
        ||Volatile.Read(ref _automaticUpdateStarted)!=0
        ||_updatePauseStarted!=DateTime.MinValue
        ||nextMode==_storageMode
        ||_credentials==null)return;
    // Never start a transition while the legacy cleanup is still running.
    if(_legacyCleanupTask is {IsCompleted:false})
    {
      // Cleanup is cancelled and this request ends; the switch is not queued.
      _legacyCleanupCancellation?.Cancel();
      SetStatus("กำลังจบขั้นตอนคืนพื้นที่ก่อนเปลี่ยนรูปแบบไดรฟ์",true);
      return;
    }
    _switchingStorageMode=true;
    var oldMode=_storageMode;var unmounted=false;
    try
    {
      using var api=AgentConnection.CreateApi(_credentials);
      var heartbeat=await api.HeartbeatAsync(CancellationToken.None);
      // The switch applies only if the server confirms an active drive assigned to the requested
      // mode.
      if(!heartbeat.Ok||heartbeat.Status!="active")return;
      // Apply only the mode the server currently assigns.
      if(StorageModes.Normalize(heartbeat.StorageMode)!=nextMode)return;
      // The engine must report no unsynced work and the drive must begin a transition; otherwise
      // the user is asked to finish work and close files first.
      if(_syncEngine?.CanSwitchStorageMode!=true||!DriveMount.TryBeginTransition())
      {
        SetStatus("รอส่งงานให้ครบและปิดไฟล์หรือหน้าต่างไดรฟ์ก่อนเปลี่ยนรูปแบบ",true);
        return;
      }
      if(!await _syncEngine.PrepareForStorageModeSwitchAsync(CancellationToken.None)
          ||!_syncEngine.CanSwitchStorageMode)
        return;
      SetStatus(nextMode=="cloud_only"?"กำลังเปลี่ยนเป็น Cloud-only…":"กำลังเปลี่ยนเป็นซิงก์สองทาง…",true);
      _driveBrowser?.Close();_driveBrowser=null;
      // unmounted records that the old drive is gone, so the catch knows whether to restore the
      // previous mode.
      DriveMount.Dispose();unmounted=true;
      // A retired SyncEngine is kept so updates and cleanup wait for its worker to stop.
      if(_syncEngine is SyncEngine retiredLocal)
        _retiredSyncEngine=retiredLocal;
      _syncEngine?.Dispose();_syncEngine=null;
      DriveMount.UpdateQuota(heartbeat.QuotaBytes,heartbeat.UsedBytes);
      // The new mode is used as given, without consulting the remembered mode.
      if(!StartSync(nextMode,out var error,false))throw new IOException(error);
      ConfigureFolderBranding();ShowConnectedState(_credentials.DeviceName);
    }
    catch(Exception ex)
    {
      if(unmounted&&_syncEngine==null)
      {
        // A failed target must not leave the device with no local drive.
        try{StartSync(oldMode,out _,false);}catch {}
      }
      SetStatus("เปลี่ยนรูปแบบไดรฟ์ไม่สำเร็จ เก็บงานเดิมไว้: "+ex.Message,false);
    }
    finally{DriveMount.CancelTransition();_switchingStorageMode=false;}
  }

  /// <summary>
  /// Returns false only when reading or publishing queue snapshots threw; a true result from
  /// Publish requests another refresh through the pump.
  /// </summary>
  bool PublishShellOverlayState()
  {
    if(_syncEngine==null)return true;
    try
    {
      if(ShellOverlayState.Publish(_syncEngine.GetAllQueueSnapshots()))
        _activityRefreshPump.Request();
      return true;
    }
    catch{return false;}
  }

  /// <summary>
  /// An online-only drive that is not accessible yet keeps the open request pending;
  /// ReconcileOnlineMount calls this again after mounting.
  /// </summary>
  void OpenRequestedDrive()
  {
    if(_syncEngine==null)return;
    if(_syncEngine is CloudOnlyEngine {OnlineOnly:true} online&&!online.CanAccessDrive)return;
    _openDriveWhenReady=false;
    OpenSyncFolder();
  }

  internal static bool CanReconcileOnlineMount(
      bool switchingStorageMode,int automaticUpdateApplying)
    => !switchingStorageMode && automaticUpdateApplying==0;

  /// <summary>
  /// Runs on every 300 ms instance tick for online-only cloud engines, unless a mode switch or
  /// update holds the drive. It may start legacy cleanup once, detaches the drive while offline,
  /// probes a mounted drive and remounts after two failed probes, finishes a recovered
  /// control-plane bridge, and otherwise tries to mount at most every five seconds.
  /// </summary>
  void ReconcileOnlineMount()
  {
    if(!CanReconcileOnlineMount(
          _switchingStorageMode,
          Volatile.Read(ref _automaticUpdateApplying))
        ||_syncEngine is not CloudOnlyEngine {OnlineOnly:true} engine)return;
    // Cleanup starts only with an accessible drive, no earlier attempt for this engine, its retry
    // time reached, no update pause, a stopped retired worker and no unfinished cleanup task.
    if(engine.CanAccessDrive&&!_legacyCleanupAttempted
        &&DateTime.UtcNow>=_nextLegacyCleanupAt&&_updatePauseStarted==DateTime.MinValue
        &&(_retiredSyncEngine==null||_retiredSyncEngine.WorkerStopped)
        &&_legacyCleanupTask is not {IsCompleted:false})
    {
      _legacyCleanupAttempted=true;_legacyCleanupTask=CleanLegacyCopiesAsync(engine);
    }
    if(!engine.CanAccessDrive)
    {
      _driveBrowser?.Close();_driveBrowser=null;
      // An offline drive is unmounted only when the engine allows detaching and a transition can
      // begin.
      if(DriveMount.IsMounted&&engine.CanDetachOfflineDrive&&DriveMount.TryBeginTransition())
      {_driveBrowser?.Close();_driveBrowser=null;DriveMount.Dispose();}return;
    }
    // A mounted drive can stop answering. Probe it cheaply and remount
    // only after consecutive failures.
    if(DriveMount.IsMounted)
    {
      // A finished probe is collected here; a thrown probe counts as unhealthy. For example two
      // failed probes 15 seconds apart raise the count to 2 and trigger the remount below.
      if(_mountHealthProbe is {IsCompleted:true} probe)
      {
        _mountHealthProbe=null;var healthy=false;
        try{healthy=probe.GetAwaiter().GetResult();}
        catch {}
        _mountHealthFailures=healthy?0:_mountHealthFailures+1;
        _nextMountHealthProbe=DateTime.UtcNow.AddSeconds(15);
      }
      if(_mountHealthProbe==null&&DateTime.UtcNow>=_nextMountHealthProbe)
      {
        _nextMountHealthProbe=DateTime.UtcNow.AddSeconds(15);
        // Probe off the UI thread.
        _mountHealthProbe=Task.Run(DriveMount.ProbeAccessible);
      }
      if(_mountHealthFailures>=2&&engine.CanRemountOnlineDrive
          &&DriveMount.TryBeginTransition())
      {
        _driveBrowser?.Close();_driveBrowser=null;DriveMount.Dispose();
        // Setting the next mount attempt to now lets the following tick mount again without the
        // five-second wait.
        _mountHealthFailures=0;_mountHealthProbe=null;_nextOnlineMountAttempt=DateTime.UtcNow;
        SetStatus("กำลังเชื่อมต่อไดรฟ์ใหม่อัตโนมัติ",true);return;
      }
      // While mounted on the "postgres" control plane each tick completes a recovered bridge and
      // starts confirmation, which the running flag keeps to one call at a time.
      if(_credentials is {ControlPlane:"postgres"})
      {
        try
        {
          ControlPlaneBridgeTransaction.CompleteRecovered(
              _credentials,SecretStore.DirectoryPath);
          _=ConfirmControlPlaneBridgeAsync();
        }
        catch
        {
          SetStatus("ไดรฟ์ทำงานได้ แต่ยังเก็บหลักฐานการเปลี่ยนระบบไว้เพื่อตรวจสอบ",false);
        }
      }
      return;
    }
    if(DateTime.UtcNow<_nextOnlineMountAttempt)return;
    _nextOnlineMountAttempt=DateTime.UtcNow.AddSeconds(5);
    // The engine is passed as the filesystem hooks of the new mount; a failed mount shows its
    // error and retries after the throttle.
    if(!DriveMount.EnsureMounted(out var error,null,engine.CachePath,engine)){SetStatus(error,false);return;}
    if(_credentials is {ControlPlane:"postgres"})
    {
      try
      {
        ControlPlaneBridgeTransaction.CompleteRecovered(
            _credentials,SecretStore.DirectoryPath);
        _=ConfirmControlPlaneBridgeAsync();
      }
      catch
      {
        SetStatus("เปิดไดรฟ์แล้ว แต่ยังเก็บหลักฐานการเปลี่ยนระบบไว้เพื่อตรวจสอบ",false);
      }
    }
    if(_openDriveWhenReady)OpenRequestedDrive();
  }

  /// <summary>
  /// Confirms a pending bridge with the server using its digest and an 8-second deadline, then
  /// records the confirmation locally. The running flag keeps it single-flight, and failures are
  /// silent so a later tick tries again.
  /// </summary>
  async Task ConfirmControlPlaneBridgeAsync()
  {
    if(Interlocked.Exchange(ref _bridgeConfirmationRunning,1)!=0)return;
    try
    {
      var credentials=_credentials;
      if(credentials is not {ControlPlane:"postgres"})return;
      var digest=ControlPlaneBridgeTransaction.PendingConfirmation(
          credentials,SecretStore.DirectoryPath);
      if(digest==null)return;
      using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(8));
      using var api=new PostgresAgentApi(credentials);
      await api.ConfirmControlPlaneBridgeAsync(digest,deadline.Token);
      ControlPlaneBridgeTransaction.MarkServerConfirmed(
          credentials,SecretStore.DirectoryPath,digest);
    }
    catch{}
    finally{Interlocked.Exchange(ref _bridgeConfirmationRunning,0);}
  }

  /// <summary>
  /// Removes legacy copies for a device on the legacy control plane; "postgres" devices skip it.
  /// The work runs on the thread pool with its own session and a journal folder under local
  /// application data. Results are reported only while the same engine is running.
  /// </summary>
  async Task CleanLegacyCopiesAsync(CloudOnlyEngine source)
  {
    if(_credentials==null)return;
    if(AgentConnection.IsPostgres(_credentials))return;
    _legacyCleanupCancellation?.Dispose();_legacyCleanupCancellation=new();
    var token=_legacyCleanupCancellation.Token;var credentials=_credentials;
    try
    {
      var result=await Task.Run(async()=>{
        using var api=AgentConnection.CreateLegacySession(credentials);
        var journal=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CylaVel","sync-cleanup");
        var engine=new LegacySyncCleanup(credentials,api,SecretStore.LoadState,SecretStore.SaveState,journal,false);
        return await engine.RunAsync(token);},token);
      // Report only after the whole batch finishes.
      if(ReferenceEquals(_syncEngine,source)&&!IsDisposed&&(result.Deleted>0||result.Retained>0))
      {
        // The status counts deleted and retained files and shows as a success only when none were
        // retained.
        SetStatus($"คืนพื้นที่สำเนาเดิม {result.Deleted} ไฟล์ · เก็บไฟล์ที่ยังตรวจไม่ผ่านหรือเปิดใช้งาน {result.Retained} ไฟล์",result.Retained==0);
      }
      // Retry later when the cleanup asks for it.
      if(result.Retry&&ReferenceEquals(_syncEngine,source))
      {
        // A requested retry re-arms ReconcileOnlineMount one minute later; the caller set
        // _legacyCleanupAttempted before starting.
        _nextLegacyCleanupAt=DateTime.UtcNow.AddMinutes(1);
        _legacyCleanupAttempted=false;
      }
    }
    catch(OperationCanceledException){}
    catch(HttpRequestException)
    {
      _nextLegacyCleanupAt=DateTime.UtcNow.AddMinutes(1);
      _legacyCleanupAttempted=false;
    }
    catch(Exception)
    {
      if(ReferenceEquals(_syncEngine,source)&&!IsDisposed)
        SetStatus("เก็บสำเนาเดิมไว้ก่อน เนื่องจากยังตรวจสอบการคืนพื้นที่ไม่สำเร็จ",false);
    }
  }

   /// <summary>
   /// Shows the message in the window and cuts it to 60 characters for the tray tooltip; while an
   /// engine runs, UpdateTrayOverlay replaces that tooltip with queue text straight away.
   /// </summary>
   void SetStatus(string message,bool ok){
     _status.Text=message;
     _status.ForeColor=ok?Color.FromArgb(15,159,112):Color.FromArgb(190,55,72);
     _tray.Text=message.Length>60?message[..60]:message;
     UpdateTrayOverlay(false);
   }

   /// <summary>
   /// Refreshes everything in the tray from the engine's queue. With no engine it clears the
   /// snapshot, hides the overlay and stops the ticker. Otherwise it takes up to ten rows, redraws
   /// the icon, sets the tooltip (empty while the overlay shows), advances the spinner and redraws
   /// the overlay at the cursor. The ticker runs while rows exist or the overlay is visible.
   /// </summary>
   void UpdateTrayOverlay(bool force) {
     if (_syncEngine == null) {
       _trayHoverActive = false;
       _trayQueueSnapshot.Clear();
       _trayActiveQueueTotal = 0;
       HideTrayOverlay();
       _trayQueueTicker.Stop();
       return;
     }

     _trayQueueSnapshot.Clear();
     // total is the engine's full count of active items, which can exceed the ten rows returned.
     var fullSnapshot = _syncEngine.GetQueueSnapshot(TrayQueueLimit, out var total);
     _trayQueueSnapshot.AddRange(fullSnapshot);
     _trayActiveQueueTotal = total;

     var syncPaused = _syncEngine.IsSyncPaused;
     UpdateTrayIcon(_trayQueueSnapshot, syncPaused);

     var compactText = BuildTrayCompactText(_trayQueueSnapshot, total, syncPaused);
     if (_trayHoverActive) {
       _tray.Text = string.Empty;
     } else if (compactText.Length > 60) {
       _tray.Text = compactText[..60];
     } else {
       _tray.Text = compactText;
     }

     _traySpinnerFrame++;

     if (_trayHoverActive) {
       _trayOverlay ??= new SyncTrayOverlay();
       var overlayHeight = _trayOverlay.GetHeightFor(_trayQueueSnapshot);
       var anchor = _lastTrayCursor.IsEmpty ? Cursor.Position : _lastTrayCursor;
       // The overlay is placed as 420 pixels wide, with the height the overlay computes for the
       // current rows.
       var alignedAnchor = AlignOverlay(anchor, 420, overlayHeight);
       _trayOverlay.UpdateAndShow(alignedAnchor, _trayQueueSnapshot, total, _traySpinnerFrame, syncPaused);
       // Forced calls come from mouse handlers, which start the ticker themselves.
       if(!force && !_trayQueueTicker.Enabled)
         _trayQueueTicker.Start();
     } else {
       HideTrayOverlay();
     }

     if (_trayQueueSnapshot.Count > 0) {
       if(!_trayQueueTicker.Enabled)
         _trayQueueTicker.Start();
     }
     if (_trayQueueSnapshot.Count == 0 && (_trayOverlay == null || !_trayOverlay.Visible)) {
       _trayQueueTicker.Stop();
     }
   }

   /// <summary>
   /// Ends the hover once the cursor moves more than 4 pixels from the anchor on either axis; for
   /// example anchor (1800, 1050) and cursor (1805, 1050) hides the overlay, while (1803, 1053)
   /// keeps it.
   /// </summary>
   void UpdateTrayQueueTick() {
     if (_trayHoverActive) {
       var currentCursor = Cursor.Position;
       if (Math.Abs(currentCursor.X - _trayHoverAnchor.X) > 4 ||
           Math.Abs(currentCursor.Y - _trayHoverAnchor.Y) > 4) {
         _trayHoverActive = false;
         HideTrayOverlay();
       }
     }

     UpdateTrayOverlay(false);
   }

   /// <summary>
   /// Picks one phase for the icon: Failed beats Syncing or Queued, which beat Done; a paused
   /// engine shows Queued with a still frame 0. An empty queue restores the base icon.
   /// </summary>
   void UpdateTrayIcon(IReadOnlyList<SyncQueueSnapshot> snapshot,bool syncPaused) {
     if (snapshot.Count == 0) {
       _tray.Icon = _baseTrayIcon;
       _dynamicTrayIcon?.Dispose();
       _dynamicTrayIcon = null;
       return;
     }

     var highestPriority = snapshot.Any(item => item.Phase == SyncQueuePhase.Failed) ? SyncQueuePhase.Failed
       : snapshot.Any(item => item.Phase is SyncQueuePhase.Syncing or SyncQueuePhase.Queued) ? SyncQueuePhase.Syncing
        : SyncQueuePhase.Done;
     var icon = TraySyncIconRenderer.Create(_baseTrayIcon, syncPaused ? SyncQueuePhase.Queued : highestPriority,
       syncPaused ? 0 : _traySpinnerFrame);
     _tray.Icon = icon;
     // The old rendered icon is disposed only after the tray has switched to the new one.
     _dynamicTrayIcon?.Dispose();
     _dynamicTrayIcon = icon;
   }

   /// <summary>
   /// The overlay is disposed rather than kept, and is created again on the next hover.
   /// </summary>
   void HideTrayOverlay() {
     _trayHoverActive = false;
     if (_trayOverlay != null) {
       _trayOverlay.Hide();
       _trayOverlay.Dispose();
       _trayOverlay = null;
       if (_trayQueueSnapshot.Count == 0) {
         _trayQueueTicker.Stop();
       }
     }
   }

   /// <summary>
   /// Prefers placing the overlay above and to the left of the cursor, then pulls it inside the
   /// working area with an 8-pixel margin. For example cursor (1900, 1060), width 420, height 200
   /// and a working area bottom of 1040 give x = 1490 and y = 854, then y is pulled up to 832.
   /// </summary>
   static Point AlignOverlay(Point cursor, int width, int height) {
     var screen = Screen.FromPoint(cursor);
     var bounds = screen.WorkingArea;

     var x = cursor.X - width + 10;
     var y = cursor.Y - height - 6;

     if (x < bounds.Left + 8) x = Math.Max(cursor.X - 8, bounds.Left + 8);
     if (x + width > bounds.Right - 8) x = bounds.Right - width - 8;
     if (y < bounds.Top + 8) y = cursor.Y + 18;
     if (y + height > bounds.Bottom - 8) y = bounds.Bottom - height - 8;
     if (y < bounds.Top) y = bounds.Top;

     return new Point(x, y);
   }

   /// <summary>
   /// Formats up to ten numbered rows with a spinner or mark, file name, action, phase and, when
   /// the size is known, a percentage.
   /// </summary>
   string BuildTrayTooltipText(IEnumerable<SyncQueueSnapshot> snapshot) {
     if (!snapshot.Any())
       return "No files waiting to sync";

     var spinnerFrames = new[] { "◑", "◒", "◐", "◓" };
     var spinner = spinnerFrames[_traySpinnerFrame % spinnerFrames.Length];

     var builder = new System.Text.StringBuilder();
     builder.AppendLine($"CURRENT FILE · {_trayActiveQueueTotal} IN QUEUE");
     var rows = 0;

     foreach (var item in snapshot.Take(TrayQueueLimit)) {
       var prefix = item.Phase switch {
         SyncQueuePhase.Syncing => spinner,
         SyncQueuePhase.Queued => spinner,
         SyncQueuePhase.Done => "✓",
         SyncQueuePhase.Failed => "⚠",
         _ => "○"
       };

       var name = Path.GetFileName(item.RelativePath);
       var action = TrayActivityPresentation.ActionLabel(item);
       var statusLabel = item.Phase == SyncQueuePhase.Syncing ? "SYNCING"
         : item.Phase == SyncQueuePhase.Failed ? "FAILED"
         : item.Phase == SyncQueuePhase.Done ? "DONE" : "QUEUED";

       var progressText = item.TotalBytes > 0 ? $" · {item.ProgressPercent}%" : "";
       builder.AppendLine($"{++rows:D2}. {prefix} {name} — {action} ({statusLabel}{progressText})");
       if (rows >= TrayQueueLimit) break;
     }

     return builder.ToString().TrimEnd();
   }

   /// <summary>
   /// A pause wins over everything; otherwise the first matching phase picks the text. Phase counts
   /// come from the at most ten rows shown, while total comes from the engine; for example two
   /// syncing rows with total 37 give "SYNCING 2 OF 37".
   /// </summary>
   static string BuildTrayCompactText(IReadOnlyList<SyncQueueSnapshot> snapshot, int total, bool syncPaused) {
     if (syncPaused) {
       return total <= 0
         ? "SYNC PAUSED"
         : $"SYNC PAUSED · {total} WAITING";
     }

     if (snapshot.Count == 0) {
       return "Veltemex Cloud2You";
     }

     var syncingCount = snapshot.Count(item => item.Phase == SyncQueuePhase.Syncing);
     var failedCount = snapshot.Count(item => item.Phase == SyncQueuePhase.Failed);
     var queuedCount = snapshot.Count(item => item.Phase == SyncQueuePhase.Queued);
     var doneCount = snapshot.Count(item => item.Phase == SyncQueuePhase.Done);

     if (syncingCount > 0) return $"SYNCING {syncingCount} OF {total}";
     if (failedCount > 0) return $"{failedCount} FAILED · {total} IN QUEUE";
     if (queuedCount > 0) return $"{total} FILES QUEUED";
     if (doneCount > 0) return $"{doneCount} FILES SYNCED";
     return "Veltemex Cloud2You";
   }

   static void ConfigureAutoStart() {
     // Register only the standard installed executable, so other
     // launches never add a dangling Run-key target.
     var installed=Path.GetFullPath(InstallerBootstrap.InstalledExecutable);if(!string.Equals(Path.GetFullPath(Application.ExecutablePath),installed,StringComparison.OrdinalIgnoreCase))return;
    // The Run value holds the quoted installed path and is written only when it differs, so
    // repeated calls leave the registry alone.
    using var run=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
     var expected="\""+installed+"\"";
     if(!string.Equals(run.GetValue("CylaVel") as string,expected,StringComparison.Ordinal))
       run.SetValue("CylaVel",expected,Microsoft.Win32.RegistryValueKind.String);
  }

   static void CreateDesktopShortcut() => DesktopShortcut.Create();

  /// <summary>
  /// Branding is applied only when the local sync folder exists.
  /// </summary>
  void ConfigureFolderBranding()
  {
    if(_credentials!=null&&Directory.Exists(_credentials.SyncPath))
      FolderBranding.Configure(_credentials.SyncPath,Application.ExecutablePath);
  }

   /// <summary>
   /// Without an engine an empty, case-insensitive dictionary is returned, so the drive browser
   /// always gets a valid map.
   /// </summary>
   IReadOnlyDictionary<string,SyncQueueSnapshot> GetQueueSnapshots() => _syncEngine==null
     ? new Dictionary<string,SyncQueueSnapshot>(StringComparer.OrdinalIgnoreCase)
     : _syncEngine.GetAllQueueSnapshots();

   /// <summary>
   /// Opens the drive browser or brings an existing one to the front. Cloud-only engines use their
   /// cache folder, others the sync folder; the drive is mounted first, and an online-only drive is
   /// browsed through the mount path. Closing the browser clears the field so the next call creates
   /// a new one.
   /// </summary>
   void OpenSyncFolder() {
     if (_driveBrowser == null || _driveBrowser.IsDisposed) {
       var syncPath=_syncEngine is CloudOnlyEngine cloud?cloud.CachePath:_credentials?.SyncPath??LocalSyncPath.Select();
       if (_syncEngine == null || !Directory.Exists(syncPath)) {
         MessageBox.Show("ยังไม่พร้อมใช้งานไดรฟ์ กรุณาเชื่อมต่อและรอซิงก์ให้พร้อมก่อน", "Veltemex Cloud2You", MessageBoxButtons.OK, MessageBoxIcon.Information);
         return;
       }
       if(!DriveMount.EnsureMounted(out var error,null,syncPath,_syncEngine as DokanNetMirror.IMirrorHooks)){MessageBox.Show(error,"Veltemex Cloud2You",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
       var openPath=_syncEngine is CloudOnlyEngine {OnlineOnly:true}?DriveMount.OpenPath:syncPath;
       _driveBrowser=new SyncDriveBrowser(openPath,GetQueueSnapshots,DriveMount.OpenPath);
       _driveBrowser.FormClosed+=(_,_)=>_driveBrowser=null;
       _driveBrowser.Show();
       return;
     }
     _driveBrowser.BringToFront();
     _driveBrowser.RefreshStatus();
   }

  /// <summary>
  /// Undoes the hidden startup state as well as showing and activating the window.
  /// </summary>
  void ShowWindow()
  {
    _startupHidden=false;Opacity=1;ShowInTaskbar=true;
    Show();WindowState=FormWindowState.Normal;Activate();
  }

  /// <summary>
  /// A user close without _allowExit only hides the form and shows a balloon tip; any other close,
  /// such as exit or system shutdown, stops every timer and task, unmounts the drive, disposes the
  /// engine and overlay and removes the tray icon. The static preference event is unhooked here
  /// because it would otherwise keep a reference to the form.
  /// </summary>
  void OnFormClosing(object? sender,FormClosingEventArgs e)
  {
    if(!_allowExit&&e.CloseReason==CloseReason.UserClosing)
    {
      e.Cancel=true;
      Hide();
      _tray.ShowBalloonTip(1800,"Veltemex Cloud2You",_syncEngine==null?"ยังไม่ได้เชื่อมต่อ กรุณาเข้าสู่ระบบจากไอคอน Veltemex":"โปรแกรมยังซิงก์ข้อมูลอยู่เบื้องหลัง",ToolTipIcon.Info);return;
    }
    _automaticUpdateCancellation?.Cancel();
    _verifiedUpdatePackage.Dispose();
    _autoConnectCts?.Cancel();_autoConnectCts?.Dispose();
    Microsoft.Win32.SystemEvents.UserPreferenceChanged-=OnUserPreferenceChanged;
    _legacyCleanupCancellation?.Cancel();_instanceSignalTimer.Stop();_automaticUpdateTimer.Stop();_activityRefreshPump.Dispose();_trayQueueTicker.Stop();_successHideCancellation?.Cancel();_successHideCancellation?.Dispose();DriveMount.Dispose();_syncEngine?.Dispose();_trayOverlay?.Dispose();_trayOverlay=null;
    _tray.Visible=false;_tray.Dispose();_dynamicTrayIcon?.Dispose();_baseTrayIcon.Dispose();
  }

  /// <summary>
  /// Refreshes the shell overlay theme after color, general or visual-style preference changes; any
  /// error is ignored.
  /// </summary>
  void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
  {
    if(e.Category is Microsoft.Win32.UserPreferenceCategory.Color or
        Microsoft.Win32.UserPreferenceCategory.General or
        Microsoft.Win32.UserPreferenceCategory.VisualStyle)
    {
      try{ShellOverlayState.RefreshTheme();}catch{}
    }
  }
 }
