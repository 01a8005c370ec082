/*
 * Lets the user place, answer and hang up an audio call with another student in a group. The other
 * side reaches it through the state manager handed to SetSTMInterface. Peer commands arrive in
 * onUserObjReceived and move callState through SetState, which plays sounds, publishes "myState",
 * raises OnCallStateChanged and refreshes the buttons and speaker pictures. The side that accepts
 * creates a call session with a generated ID and sends that ID to the caller; when the session
 * appears in onClassRoomSessionChanged, both sides join and the accepting side starts audio.
 * SetActivity adds enabled, paused and disabled modes on top, dropping or muting calls. Callbacks
 * from other threads are passed to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

using STM;
using STM.Enums;
using CMCCommon;
using STM.Util;
using STM.Objects;
using Audio;
using ButtonControl;

namespace PhoneControl {
    public partial class PhoneView : UserControl {
        /// <summary>
        /// Font family that onListDrawItem uses, at size 9, to draw each user's name.
        /// </summary>
        public const string FONTFAMILY = "Microsoft Sans Serif";

        /// <summary>
        /// Raised by SetState only when the call state really changes. It carries callDestination
        /// as it is at that moment, so DropCall, which resets the state before clearing the
        /// partner, still reports the old partner.
        /// </summary>
        public delegate void CallStateChangedHandler(PhoneState state, IUser destination);
        /// <summary>
        /// Raised by SetActivity only when the activity mode differs from the previous one.
        /// </summary>
        public delegate void ActivityStateChangedHandler(MainState state);

        /// <summary>
        /// Enabled, Disabled or Paused, exposed through ActivityState; updateUI enables the buttons
        /// only when this is Enabled.
        /// </summary>
        private MainState activityState; // state related to how active the application is base upon user input. 
        /// <summary>
        /// Current call state, exposed through State and published to the room as the integer
        /// "myState" property.
        /// </summary>
        private PhoneState callState; // state of the class room base upon the session with user

        /// <summary>
        /// Room holding this user other than the MyInformation room. Commands, sessions and state
        /// properties all target it, and it becomes null when this user leaves the room.
        /// </summary>
        private IClassRoom classRoom;
        /// <summary>
        /// Peer of the current or pending call, null when idle. A Decline is honoured only from
        /// this user, and removing this user from the room or the call session ends the call.
        /// </summary>
        private IUser callDestination;

        /// <summary>
        /// Session whose students fill the list box; user changes in it arrive through
        /// onSessionUserChanged.
        /// </summary>
        private ISession groupSession;
        /// <summary>
        /// Set only when the session matching ourSessionID is added during call setup. While it is
        /// non-null, SetAudioMute acts and SetState(None) deletes it.
        /// </summary>
        private ISession callSession;
        private IStateManager stateManager;

        /// <summary>
        /// Built in AcceptCall on the answering side, or received with OurSessionIs on the calling
        /// side. onClassRoomSessionChanged uses it to pick out our session among all session
        /// changes.
        /// </summary>
        private string ourSessionID;
        /// <summary>
        /// Icons drawn at the left of list rows for ringing/setup and in-call users; null draws no
        /// icon.
        /// </summary>
        private Icon ringIcon;
        private Icon callIcon;

        /// <summary>
        /// eoc plays the wav files, and its playback-stopped callback drives the repeating ringtone
        /// and auto-answer.
        /// </summary>
        private CTesterInterface theCTester;
        private ExternalOutputControl eoc;

        /// <summary>
        /// When true, onEOCPlaybackStopped reopens loopFile and plays it again, so the ringtone
        /// repeats until StopLoop or another sound clears this flag.
        /// </summary>
        private bool playLoop;
        private string loopFile;
        /// <summary>
        /// Backing field of AutoAnswer; PlayLoop reads it each time a ringtone starts.
        /// </summary>
        private bool autoAnswer;
        /// <summary>
        /// When true, the end of the current ringtone triggers one AcceptCall; StopLoop and
        /// PlayLoop clear it.
        /// </summary>
        private bool answerPending;

        private string audioPlaybackDevice = string.Empty;
        private string assemblyDirectory = string.Empty;

        public PhoneView() {
            stateManager = null;
            callSession  = null;
            classRoom    = null;
            callDestination = null;
            playLoop     = false;
            autoAnswer   = false;
            answerPending = false;

            // The tester is created before SetAudioPlaybackDevice, which opens the output through
            // it.
            theCTester = new CTesterInterface();
            theCTester.SetDataInterval(20);

            eoc = null;
            // Opens eoc and hooks its playback-stopped event. This happens before the first
            // SetState, because every sound method returns early while eoc is null.
            SetAudioPlaybackDevice("");

            // for local file access
            assemblyDirectory = Assembly.GetExecutingAssembly().Location;
            // Any trailing backslash is trimmed so that appending "\\ringtone.wav" gives exactly one
            // separator.
            assemblyDirectory = Path.GetDirectoryName(assemblyDirectory);
            assemblyDirectory = assemblyDirectory.TrimEnd(new char[] {'\\'});

            // Creates the list box, buttons and pictures. It must run before SetState and
            // SetActivity below, because both end in updateUI, which reads these controls.
            InitializeComponent();

            // Start idle and disabled. stateManager is still null here, so SetMyStateProperty
            // publishes nothing. ResetCall does not send a Decline, because the state is already
            // None.
            SetState(PhoneState.None);
            SetActivity(MainState.Disabled);

            // Each button gets four bitmaps from embedded resources. SetControlImage then resizes
            // the button to the first image, so the button edges used in the layout below come
            // from the bitmaps and not from the designer sizes.
            SetControlImage(ControlType.ButtonCall,   new Bitmap(LoadIcon("ees_callb.bmp")),
                                                      new Bitmap(LoadIcon("ees_callc.bmp")),
                                                      new Bitmap(LoadIcon("ees_calld.bmp")),
                                                      new Bitmap(LoadIcon("ees_calle.bmp")));

            SetControlImage(ControlType.ButtonDecline, new Bitmap(LoadIcon("disconnectb.bmp")),
                                                       new Bitmap(LoadIcon("disconnectc.bmp")),
                                                       new Bitmap(LoadIcon("disconnectd.bmp")),
                                                       new Bitmap(LoadIcon("disconnecte.bmp")));

            // replace the use of graphics objects to pin point audio output with pictures
            pictureSpeakerOff1.Image = new Bitmap(LoadIcon("speakeroff1.bmp"));
            pictureSpeakerOff2.Image = new Bitmap(LoadIcon("speakeroff2.bmp"));
            pictureSpeakerOn1.Image  = new Bitmap(LoadIcon("speakeron1.bmp"));
            pictureSpeakerOn2.Image  = new Bitmap(LoadIcon("speakeron2.bmp"));

            // Both speaker pictures sit side by side, so the block is as wide as the two together
            // and as tall as one. AutoSize makes these the bitmap sizes.
            int width  = pictureSpeakerOff1.Width + pictureSpeakerOff2.Width;
            int height = pictureSpeakerOff1.Height;
            // since we don't have the dock package, do a slight of hand to 1) fit the image between the listbox and the buttons and at least has a 5 pixels gap. 
            // and 2) controls the horizontal position
            int controlSpace = buttonDecline.Right - buttonCall.Left;  // horizontal space
            int gap = buttonCall.Top - listBox1.Top;                   // vertical gap
            // Centres the block between the call button's left edge and the decline button's right
            // edge. For example, 183 pixels of space and a 96-pixel block give an offset of
            // (183-96)/2 = 43; integer division drops the odd pixel.
            int pictureLowerLeftX = buttonCall.Left + (controlSpace-width)/2;
            // Centres the block vertically between the list top and the button top. With the
            // designer positions the gap is 180-3 = 177, so a 39-pixel picture lands at 3 + 69 =
            // 72.
            int pictureLowerLeftY = listBox1.Top + (gap-height)/2;            

            Point pictureLowerLeft  = new Point(pictureLowerLeftX, pictureLowerLeftY);
            // The second picture starts right after the first. Each On picture shares its Off
            // twin's place, so updateUI only has to choose which one is visible.
            Point pictureLowerRight = new Point(pictureLowerLeftX + pictureSpeakerOff1.Width, pictureLowerLeftY);

            pictureSpeakerOff1.Location = pictureLowerLeft;
            pictureSpeakerOn1.Location  = pictureLowerLeft;
            pictureSpeakerOff2.Location = pictureLowerRight;
            pictureSpeakerOn2.Location  = pictureLowerRight;

            // hide all by default
            pictureSpeakerOff1.Visible = false;
            // All four stay hidden until updateUI sets them from the call state.
            pictureSpeakerOn1.Visible  = false;
            pictureSpeakerOff2.Visible = false;
            pictureSpeakerOn2.Visible  = false;
        }

        public event CallStateChangedHandler OnCallStateChanged;
        public event ActivityStateChangedHandler OnActivityStateChanged;

        /// <summary>
        /// A non-null argument finds this user's room and subscribes to the manager's events; null
        /// unsubscribes from the current manager. The room lookup runs even when the same manager
        /// is passed again, so calling this again refreshes classRoom.
        /// </summary>
        public void SetSTMInterface(IStateManager istm) {
            if (istm != null) {
                IUser myUser = null;
                istm.WhoAmI(ref myUser);
                classRoom = null;
                // find the class room of myself that's not the "MyInformation"
                for (int i = 0; i < istm.ClassRoomListInterface.Count; i++) {
                    IClassRoom cr = istm.ClassRoomListInterface.GetClassRoomInterface(i);
                    if (cr.Name.Contains(CMCCommon.CMCCommonDefs.CMC_SYSC_MYINFO))//"MyInformation"
                        continue;

                    if (cr.UserListInterface != null && cr.UserListInterface.Contains(myUser)) {
                        classRoom = istm.ClassRoomListInterface.GetClassRoomInterface(i);
                        break;
                    }
                }

                // The classroom lookup above runs on every call. Handlers are attached only when
                // the interface differs from the current one, so passing the same interface again
                // does not subscribe twice. A different interface first unhooks the previous one.
                if (stateManager == istm)
                    return;
                // The recursive call with null takes the branch below, removing the handlers from
                // the old manager and setting stateManager to null before the new handlers are
                // added.
                if (stateManager != null)
                    SetSTMInterface(null);
                // hook up callback functions
                istm.CommonOperationsInterface.Events.eventUserObjectReceived += this.onUserObjReceived;
                istm.Events.eventClassRoomUserChanged += this.onClassRoomUserChanged;
                istm.Events.eventClassRoomSessionChanged += this.onClassRoomSessionChanged;
                // Any user's published "myState" change redraws the list and recomputes the
                // buttons.
                istm.Events.HookProperty("myState", new STM.Events.STMUserPropertyChanged(this.onClassRoomUserPropertyChanged));
            }
            else if (stateManager != null) {
                stateManager.CommonOperationsInterface.Events.eventUserObjectReceived -= this.onUserObjReceived;
                stateManager.Events.eventClassRoomUserChanged -= this.onClassRoomUserChanged;
                stateManager.Events.eventClassRoomSessionChanged -= this.onClassRoomSessionChanged;
                stateManager.Events.UnhookProperty("myState", new STM.Events.STMUserPropertyChanged(this.onClassRoomUserPropertyChanged));
            }
            
            // Assigned last, so the same-manager check above compares against the previous value.
            stateManager = istm;
        }

        /// <summary>
        /// Disposes any existing output, opens one on the named device and hooks playback-stopped
        /// again on the new object.
        /// </summary>
        public void SetAudioPlaybackDevice(string devicename) {
            audioPlaybackDevice = devicename;

            if (eoc != null)
                eoc.Dispose();

            // The handler is attached to each new output, because the disposed one no longer
            // delivers it.
            eoc = theCTester.OpenOutput(audioPlaybackDevice, null);
            eoc.OnPlaybackStopped += new ExternalOutputControl.OnPlaybackStoppedHandler(this.onEOCPlaybackStopped);
        }

        /// <summary>
        /// Reacts only to the session whose ID equals ourSessionID. An add completes call setup or
        /// deletes a stray session; any other operation tears down our joined session.
        /// </summary>
        private void onClassRoomSessionChanged(IClassRoom cr, ISession se, StateOperation operation) {
            if (stateManager == null)
                return;

            // While ourSessionID is null, string Equals returns false, so every session change is
            // ignored when no call is being set up.
            if (!se.SessionId.Equals(ourSessionID))// not ours
                return;

            // Both setup states join the session and publish callSessionID. Only SetupCall, the
            // side that accepted, starts audio, with the capture-device and loopback properties
            // shown.
            if (operation == StateOperation.Add) {
                // set the states of UI and session based on current state of this user
                if (State == PhoneState.SetupCall || State == PhoneState.WaitSetupCall) { //Create the requested session
                    callSession = se;
                    IUser me= null;
                    stateManager.WhoAmI(ref me);

                    stateManager.CommonOperationsInterface.AddUserToSession(classRoom, callSession, me);
                    SetOurSessionProperty(ourSessionID);

                    if (State == PhoneState.SetupCall) {
                        PropertyBag audioProps = new PropertyBag();
                        audioProps.SetProperty(CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE, 1);
                        audioProps.SetProperty(CMCCommonDefs.CMC_AUDIO_STREAM_LOOPBACK, 0);

                        stateManager.AudioOperationsInterface.StartAudio(classRoom, callSession, audioProps);
                    }

                    SetState(PhoneState.InACall);
                }
                else if (State != PhoneState.InACall) {
                    // A session with our ID appearing while Ringing, Calling or None (for example
                    // after a drop during setup) is deleted rather than joined.
                    if (stateManager != null) {
                        stateManager.CommonOperationsInterface.DeleteSession(classRoom, se);
                    }
                }
            }
            else {
                // Only a session we joined is torn down; a removal seen before joining changes
                // nothing.
                if (callSession != null) {
                    // callSession is cleared before SetState(None), so SetState does not try to
                    // delete a session that is already being removed.
                    SetOurSessionProperty(null);
                    callSession = null;

                    ourSessionID = null;
                    SetState(PhoneState.None);
                }
            }
        }

        /// <summary>
        /// Tracks this user's own room membership, and ends the call when the partner leaves the
        /// room.
        /// </summary>
        private void onClassRoomUserChanged(IClassRoom cr, IUser user, StateOperation operation) {
            if (stateManager == null)
                return;

            if (cr.Name.Contains(CMCCommon.CMCCommonDefs.CMC_SYSC_MYINFO)) {// skip the "MyInformation" classroom
                return;
            }

            IUser me = null;
            stateManager.WhoAmI(ref me);

            // Joining a room adopts it as classRoom; leaving clears it. Either way the call resets
            // to None and the partner is forgotten.
            if (user.Equals(me)) {
                if (operation == StateOperation.Add) {
                    classRoom = cr;
                    SetState(PhoneState.None);
                    callDestination = null;
                }
                if (operation == StateOperation.Remove) {
                    classRoom = null;
                    SetState(PhoneState.None);
                    callDestination = null;
                }
            }
            // The partner leaving the room ends the call locally; no Decline is sent, since the
            // partner is gone.
            if (callDestination != null && user.Equals(callDestination) && (operation == StateOperation.Remove)) {
                SetState(PhoneState.None);
                callDestination = null;
            }
        }

        /// <summary>
        /// Fired for the "myState" property hooked in SetSTMInterface. When called off the UI
        /// thread it re-posts itself with the same arguments.
        /// </summary>
        private void onClassRoomUserPropertyChanged(IClassRoom cr, IUser user, string property, IStateList list, StateOperation operation) {
            if (listBox1.InvokeRequired) { // this will be called from a different thread, pass it to the UI thread
                listBox1.BeginInvoke(new STM.Events.STMUserPropertyChanged(this.onClassRoomUserPropertyChanged), new object[] {cr, user, property, list, operation});
                return;
            }

            // Redraws rows so each user's icon and colour follow the new state. updateUI then
            // rechecks whether the selected user is free to call.
            listBox1.Refresh();
            updateUI();
        }

        /// <summary>
        /// Needs stateManager set; the object goes to one user through the given room.
        /// </summary>
        private void SendCommand(IUser destination, IClassRoom cr, PhoneCommandObject obj) {
            stateManager.CommonOperationsInterface.SendObject(cr, destination, obj);
        }

        /// <summary>
        /// Maps external commands onto SetActivity; any other command value is ignored.
        /// </summary>
        public void SetCommand(CommandType cmd) {
            switch (cmd) {
                case CommandType.Enable:
                    SetActivity(MainState.Enabled);
                    break;
                case CommandType.Disable:
                    SetActivity(MainState.Disabled);
                    break;
                case CommandType.Pause:
                    SetActivity(MainState.Paused);
                    break;
                default:
                    // ignore
            
                    break;
            }
        }

        /// <summary>
        /// Any control type other than the two icons is ignored.
        /// </summary>
        public void SetControlIcon(ControlType control, Icon icon) {
            switch (control) {
                case ControlType.RingingIcon:
                    ringIcon = icon;
                    break;

                case ControlType.InACallIcon:
                    callIcon = icon;
                    break;
            }
        }

        /// <summary>
        /// Unknown control types are ignored. For a known button the four images are handed over as
        /// one array, and the button takes i1's size, so i1 must be non-null there.
        /// </summary>
        public void SetControlImage(ControlType control, Image i1, Image i2, Image i3, Image i4) {
            ButtonControl.Button button;
            switch (control) {
                case ControlType.ButtonCall:
                    button = buttonCall;
                    break;

                case ControlType.ButtonDecline:
                    button = buttonDecline;
                    break;

                default:
                    button = null;
                    break;
            }

            Image[] images= { i1, i2, i3, i4 };
            if (button != null) {
                button.SetImages(images);
                button.Size = new Size(i1.Width, i1.Height);
                button.SetProperty(ButtonControl.ButtonProperty.EnableButton, true);
            }
        }

        public void Show(Point point) {
            this.Location = point;
            Show();
        }

        /// <summary>
        /// A null image leaves the current background and size unchanged; otherwise the control
        /// takes the image's size.
        /// </summary>
        public void SetBackgroundImage(Image image) {
            if (image == null)
                return;

            this.BackgroundImage = image;
            this.Size = new Size(image.Width, image.Height);
         }

        /// <summary>
        /// Switches which session's students are listed. The same non-null group is a no-op. Null
        /// clears the list and stops listening. stateManager must be set whenever the old or new
        /// group is non-null.
        /// </summary>
        public void SetGroup(ISession grp) {
            // Two null groups fall through, which just clears the list again.
            if (grp != null && grp.Equals(groupSession))
                return;

            // A new delegate for the same target and method compares equal, so this removes the
            // handler added earlier.
            if (groupSession != null)
                stateManager.Events.eventSessionUserChanged -= new STM.Events.STMSessionUserChanged(this.onSessionUserChanged);

            groupSession = grp;

            if (groupSession != null)
                stateManager.Events.eventSessionUserChanged += new STM.Events.STMSessionUserChanged(this.onSessionUserChanged);

            // update the listbox UI
            setUsers(groupSession);
        }

        /// <summary>
        /// Keeps the list in step with the group session, and ends the call when the partner leaves
        /// the call session.
        /// </summary>
        private void onSessionUserChanged (IClassRoom cr, ISession se, IUser user, StateOperation operation) {
            if (listBox1.InvokeRequired) { // this will be called from a different thread, pass it to the UI thread
                listBox1.BeginInvoke(new STM.Events.STMSessionUserChanged(this.onSessionUserChanged), new object[] {cr, se, user, operation});
                return;
            }

            // Adds and removes in the group go straight to the list; addUser still filters out
            // this user and non-students.
            if (se.Equals(groupSession)) {
                if (operation == StateOperation.Add)
                    addUser(user);
                if (operation == StateOperation.Remove)
                    removeUser(user);
            }
            else { // something happened in call session since it's an active call
                // Only a removal of the partner from our call session matters. State goes to None,
                // whose SetState path deletes the session, but callDestination is left set.
                if (callSession != null && se.Equals(callSession) && (operation == StateOperation.Remove)) {
                    // some one left the call, just update state
                    if (callDestination != null && user.Equals(callDestination)) { 
                        SetState(PhoneState.None);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch, so entries from a previous group never remain.
        /// </summary>
        private void setUsers(ISession session) {
            listBox1.Items.Clear();

            if (session == null)
                return;
            
            for (int i=0; i<session.UserListInterface.Count; i++)
                addUser(session.UserListInterface.GetUserInterface(i));        
        }

        /// <summary>
        /// Only other users of type Student are listed. Items are the user objects themselves,
        /// which the draw and click handlers cast back.
        /// </summary>
        private void addUser(IUser user) {
            if (user == null)
                return;

            IUser me = null;
            stateManager.WhoAmI(ref me);
            if (user.Equals(me) || (user.Type != UserType.Student))
                return;

            listBox1.Items.Add(user);
        }

        private void removeUser(IUser user) {
            if (user == null)
                return;

            listBox1.Items.Remove(user);
        }

        /// <summary>
        /// Reads the name property and casts it, so the property must hold a string or nothing.
        /// </summary>
        private string getUserName(IUser user) {
            return (string)user.StateListInterface.GetProperty(CMCCommon.CMCCommonDefs.CMC_USER_PROP_NAME);
        }

        /// <summary>
        /// Reads what SetMyStateProperty published; a user with no such property counts as None.
        /// </summary>
        private PhoneState getUserState(IUser user) {
            object state = user.StateListInterface.GetProperty("myState"); 
            if (state == null)
                return PhoneState.None; // not specified

            return (PhoneState)state;
        }

        /// <summary>
        /// Applies the side effects of entering a state. Sounds run on every call for Calling and
        /// Ringing, so setting the same ringing state again restarts the ringtone. The pickup
        /// sound, the hangup path, publishing and the event run only on a real change. The UI is
        /// refreshed every time.
        /// </summary>
        private void SetState(PhoneState state) {
            PhoneState oldState = callState;
            callState = state;

            // Example: DropCall during InACall changes the state to None, so the hangup sound
            // plays, the call session is deleted, None is published and OnCallStateChanged fires.
            bool changed = (oldState != callState);

            // SetupCall and WaitSetupCall only stop the ringtone; the pickup sound waits for
            // InACall.
            switch (callState) {
                case PhoneState.Calling:
                    PlayLoop();
                    break;

                case PhoneState.Ringing:
                    PlayLoop();
                    break;

                case PhoneState.SetupCall:
                    StopLoop();
                    break;

                case PhoneState.WaitSetupCall:
                    StopLoop();
                    break;

                case PhoneState.InACall:
                    StopLoop();
                    if (changed)
                        PlayConnected();
                    break;

                // Entering None tears everything down: ringtone, hangup sound and deletion of a
                // joined session.
                case PhoneState.None:
                    if (changed) {
                        StopLoop();
                        PlayDisconnected();

                        // callSession itself is cleared only when onClassRoomSessionChanged later
                        // sees a non-add operation for our session.
                        if (callSession != null && stateManager != null)
                            stateManager.CommonOperationsInterface.DeleteSession(classRoom, callSession);
                    }
                    break;
            }

            // Publishing happens only on change, so other users' lists see each transition once.
            if (changed) {
                // update property of MyInformation class room
                SetMyStateProperty(callState);

                if(this.OnCallStateChanged != null)
                    this.OnCallStateChanged(callState, callDestination);
            }
            updateUI();
        }

        public PhoneState State {
            get { return callState; }
        }

        /// <summary>
        /// Can be reached from other threads, so it re-posts itself to the UI thread before
        /// touching controls. Buttons follow the activity mode; the speaker pictures follow the
        /// call state.
        /// </summary>
        private void updateUI() {
            if (this.InvokeRequired) { // this will be called from a different thread, just pass it to main app thread
                this.BeginInvoke(new System.Action(updateUI));
                return;
            }

            // Paused and Disabled both disable the two buttons, whatever the call state.
            switch (ActivityState) {
                case MainState.Enabled:
                    // Call doubles as answer while ringing. When idle it needs a selected user
                    // whose published state is None, so a busy student cannot be called.
                    if (State == PhoneState.Ringing ||
                       (State == PhoneState.None && listBox1.SelectedIndex != -1 && getUserState((IUser)listBox1.SelectedItem) == PhoneState.None))
                        buttonCall.Enabled = true;
                    else
                        buttonCall.Enabled = false;

                    // Decline is available in every state except None, including the setup states.
                    if (State != PhoneState.None)
                        buttonDecline.Enabled = true;
                    else
                        buttonDecline.Enabled = false;

                    break;

                case MainState.Disabled:
                case MainState.Paused:
                    buttonCall.Enabled = false;
                    buttonDecline.Enabled = false;
                    break;
            }

            // speak and listen light the On pictures; _out and _in light the Off pictures; hide
            // decides whether the pictures are touched at all.
            bool speak = false;
            bool listen = false;
            bool _out = false;
            bool _in = false;
            bool hide = false;

            // Ringing shows the first Off and the second On picture; Calling shows the first On
            // and the second Off picture; InACall shows both On pictures; None hides all four. The
            // setup states leave the pictures as they were.
            switch (State) {
                case PhoneState.InACall:
                    speak = true; 
                    listen = true;  
                    hide = true;
                    break;

                case PhoneState.Ringing:
                    _out = true;
                    listen = true;
                    hide = true;
                    break;
             
                case PhoneState.Calling:
                    speak = true;
                    _in = true;
                    hide = true;
                    break;

                case PhoneState.None:
                    hide = true;
                    break;
            }

            // control visibility of the picture indicating something happened in the call
            if (hide) {
                pictureSpeakerOn1.Visible = speak;
                pictureSpeakerOn2.Visible = listen;
                pictureSpeakerOff1.Visible = _out; 
                pictureSpeakerOff2.Visible = _in; 
            }
        }

        /// <summary>
        /// Runs when any sound ends. It first fires a pending auto-answer, then repeats the
        /// ringtone if looping is still on.
        /// </summary>
        private void onEOCPlaybackStopped() {
            if (this.InvokeRequired) { // this will be called from a different thread, just pass it to main app thread
                this.BeginInvoke(new System.Action(onEOCPlaybackStopped));
                return;
            }

            // Without an output there is nothing to replay.
            if (eoc == null)
                return;

            // AcceptCall does nothing unless State is still Ringing with a known partner. A
            // call that was declined or paused while ringing passes through StopLoop, which has
            // already cleared answerPending.
            if (answerPending) {
                answerPending = false;
                AcceptCall();       // it started phone ringing, let's make the reply now
            }

            // Read after AcceptCall, which goes through SetState(SetupCall) and StopLoop. So after
            // an auto-answer this is false and the ringtone does not restart.
            if (playLoop) {
                eoc.Open(loopFile);
                eoc.Play();
            }
        }

        /// <summary>
        /// Clears both flags before pausing, so the stopped event that may follow neither replays
        /// nor answers.
        /// </summary>
        private void StopLoop() {
            if (eoc == null)
                return;

            // stop playback
            playLoop = false;
            answerPending = false;
            eoc.Pause();
        }

        /// <summary>
        /// Starts the ringtone and arms either repeating or a single auto-answer. With AutoAnswer
        /// on, the tone plays once and its end calls AcceptCall. On the calling side that call
        /// returns at once, because the state is Calling and not Ringing, so the caller hears a
        /// single ring.
        /// </summary>
        private void PlayLoop() {
            if (eoc == null)
                return;


            // Looked up in the control's own assembly directory, whose trailing backslash was
            // trimmed in the constructor.
            loopFile = assemblyDirectory + "\\ringtone.wav";
            eoc.Open(loopFile);
            eoc.Play();

            // Reset first, so a ringtone restarted while an answer was pending only re-arms if
            // AutoAnswer is on.
            answerPending = false;
            
            // if auto answering is on, wait till the end of current play then issue the callback to let it know. otherwise play it again right away
            if (this.AutoAnswer) {
                answerPending = true;  // next time see end of this, send notification back telling the sender it can progress
                playLoop = false;   // this one is ending, no play after this
            }
            else
                playLoop = true;
        }

        /// <summary>
        /// Plays the pickup sound once; playLoop is cleared so its end does not bring back the
        /// ringtone.
        /// </summary>
        private void PlayConnected() {
            if (eoc == null)
                return;

            eoc.Open(assemblyDirectory + "\\phonepickup.wav");
            eoc.Play();
            playLoop = false;
        }

        private void PlayDisconnected() {
            if (eoc == null)
                return;

            eoc.Open(assemblyDirectory + "\\phonehangup.wav");
            eoc.Play();
            playLoop = false; 
        }

        /// <summary>
        /// Returns the first manifest resource whose name ends with iconName, matching only the end
        /// so namespace prefixes don't matter, or null when none matches.
        /// </summary>
        private Stream LoadIcon(string iconName) {
            string[] resourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; i++) {
                if (resourceNames[i].EndsWith(iconName)) {
                    return Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNames[i]);
                }
            }

            return null;
        }

        public bool AutoAnswer {
            get { return autoAnswer; }
            set { autoAnswer = value; }
        }

        /// <summary>
        /// Only primary clicks act. When idle it calls the selected user; when ringing it answers.
        /// </summary>
        private void onButtonCall(object sender, MyEventArgs e) {
            if (e.Event == EventTypeButton.PrimaryClick) {
                if (State == PhoneState.None) {
                    // User selects a destination
                    int index = listBox1.SelectedIndex;
                    if (index < 0)
                        return; // no destination to call

                    IUser user = (IUser)listBox1.Items[index];
                    MakeCall(user);
                }
                // After MakeCall the state is Calling, so this second check does not also fire on
                // the same click.
                if (State == PhoneState.Ringing) { // same as pressing accept
                    AcceptCall();
                }
            }
        }

        /// <summary>
        /// DropCall does nothing when no partner is set or the state is already None.
        /// </summary>
        private void onButtonDecline(object sender, MyEventArgs e) {
            if (e.Event != EventTypeButton.PrimaryClick)
                return;

            DropCall(callDestination);
        }

        /// <summary>
        /// Only an active call needs restoring, by unmuting the microphone; calls dropped on pause
        /// are not brought back.
        /// </summary>
        private void ResumeFromPause() {
            switch (State) {
                case PhoneState.InACall:
                    SetAudioMute(CMCCommonDefs.CMC_AUDIO_MIC_MUTE, false); // unmute
                    break;

                case PhoneState.None:
                     break;
            }
        }

        /// <summary>
        /// A call in progress is dropped with a Decline to the partner. The state is then forced to
        /// None, even when DropCall returned early.
        /// </summary>
        private void ResetCall() {
            if (State != PhoneState.None)
                DropCall(callDestination);

            SetState(PhoneState.None);
            callDestination = null;
        }

        /// <summary>
        /// An established call is kept but muted. Any call still ringing or being set up is dropped
        /// with a Decline.
        /// </summary>
        private void Pause() {
            switch (State) {
                case PhoneState.InACall:
                    SetAudioMute(CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true); // mute it
                    break;

                case PhoneState.Calling:
                case PhoneState.Ringing:
                case PhoneState.SetupCall:
                case PhoneState.WaitSetupCall:
                     DropCall(callDestination);
                     break;


                case PhoneState.None:
                     break;
            }
        }

        /// <summary>
        /// The side effects below run on every call, even when the mode is unchanged; only the
        /// event needs a real change.
        /// </summary>
        private void SetActivity(MainState state) {
            MainState oldState = activityState;
            activityState = state;

            bool changed = (oldState != activityState);

            // Disabled resets the call, Paused mutes or drops it, and Enabled unmutes an active
            // call.
            switch (activityState) {
                case MainState.Enabled:
                    ResumeFromPause();
                    break;

                case MainState.Disabled:
                    ResetCall();
                    break;

                case MainState.Paused:
                    Pause();
                    break;
            }

            if (changed && OnActivityStateChanged != null)
                OnActivityStateChanged(activityState);
         
            updateUI();
        }

        public MainState ActivityState {
            get { return activityState; }
        }

        /// <summary>
        /// Only starts from None. The partner is recorded and the state set to Calling, which
        /// starts the ringtone, before CallMe is sent.
        /// </summary>
        private void MakeCall(IUser destination) {
            if (State != PhoneState.None)
                return;

            callDestination = destination;

            SetState(PhoneState.Calling);
            SendCommand(destination, classRoom, new PhoneCommandObject(PhoneCommand.CallMe, string.Empty));// send a call command to the destination
        }

        /// <summary>
        /// Answers a ringing call. It needs a manager, a known partner and the Ringing state, and
        /// returns silently otherwise.
        /// </summary>
        private void AcceptCall() {
            if (stateManager == null)
                return;

            if (callDestination == null)
                return;

            if (State != PhoneState.Ringing)
                return;

            // The state and the session ID are both set before CreateSession, so the later add
            // notification matches in onClassRoomSessionChanged.
            SetState(PhoneState.SetupCall);
            IUser me = null;
            stateManager.WhoAmI(ref me);
            // The ID is this user's hash code followed by a random number from a generator seeded
            // with the current tick count.
            Random rand = new Random((int) DateTime.Now.Ticks);
            ourSessionID = me.GetHashCode().ToString() + rand.Next().ToString();
            
            SendCommand(callDestination, classRoom, new PhoneCommandObject(PhoneCommand.OurSessionIs, ourSessionID));
            
            // Sending OurSessionIs first moves the caller to WaitSetupCall, so both sides are in a
            // setup state when the session is added.
            stateManager.CommonOperationsInterface.CreateSession(classRoom, ourSessionID, SessionType.CallSession);
        }

        /// <summary>
        /// Ends the call locally before telling the peer. The Decline goes to the passed
        /// destination, because callDestination is already cleared by then.
        /// </summary>
        private void DropCall(IUser destination) {
            if (stateManager == null)
                return;

            if (destination == null)
                return;

            if (State == PhoneState.None)
                return;

            SetState(PhoneState.None);
            callDestination = null;

            // The peer handles this Decline only if this user is its current partner.
            SendCommand(destination, classRoom, new PhoneCommandObject(PhoneCommand.Decline, string.Empty));       // send a hang up command to the destination
        }

        /// <summary>
        /// Handles peer commands. Anything that is not a PhoneCommandObject, and anything sent by
        /// this user, is ignored.
        /// </summary>
        private void onUserObjReceived(IUser sender, IClassRoom cr, object userObj) {
            PhoneCommandObject obj = userObj as PhoneCommandObject;
            if (obj == null)
                return;

            IUser me = null;
            stateManager.WhoAmI(ref me);

            // Keeps this user's own sends from driving its own state.
            if (sender.Equals(me)) // never send to myself
                return;

            // CallMe rings or answers busy, CallingYou jumps straight into a call, OurSessionIs
            // starts waiting for the session, and Decline ends the call.
            switch (obj.command) {
                case PhoneCommand.CallMe:
                    // The busy reply goes through the room the request came from.
                    if (State != PhoneState.None) {
                        // I am busy, return decline
                        SendCommand(sender, cr, new PhoneCommandObject(PhoneCommand.Decline, string.Empty));
                        return;
                    }
                    // The caller becomes the partner and the state goes to Ringing, which starts
                    // the ringtone and may arm auto-answer.
                    callDestination = sender;
                    SetState(PhoneState.Ringing);
                    return;

                // Moves straight to InACall with the sender as partner; no session setup happens
                // on this path.
                case PhoneCommand.CallingYou:
                            callDestination = sender;
                            SetState(PhoneState.InACall);
                            return;

                // The caller side stores the ID chosen by the answering side. When the session
                // appears it joins without starting audio itself.
                case PhoneCommand.OurSessionIs:
                            callDestination = sender;
                            ourSessionID = obj.arg;
                            SetState(PhoneState.WaitSetupCall);
                            return;

                // A Decline from anyone but the current partner is ignored, so a busy reply from a
                // third user cannot end an unrelated call.
                case PhoneCommand.Decline:
                    if (sender.Equals(callDestination)) { // should always equal but do it anyway
                        SetState(PhoneState.None);
                        callDestination = null;
                    }
                    return;
            }
        }

        /// <summary>
        /// No-op until a call session has been joined. Otherwise the one property is sent for this
        /// user in the call session.
        /// </summary>
        private void SetAudioMute (string key, object value) {
            if (callSession == null)
                return;

            IUser me = null;
            stateManager.WhoAmI(ref me);
            PropertyBag props = new PropertyBag();
            props.SetProperty(key, value);
            stateManager.AudioOperationsInterface.SetProperties(classRoom, me, callSession, props, UtilPropertySetType.Self);
        }

        /// <summary>
        /// Publishes callSessionID to everyone in classRoom, or removes it when newid is null.
        /// </summary>
        private void SetOurSessionProperty(string newid) {
            if (stateManager == null)
                return;

            IUser me = null;
            stateManager.WhoAmI(ref me);
            PropertyBag props = new PropertyBag();
            props.Add("callSessionID", newid);
            props.VisibleToAll = true;
            // The same bag, with the null value, is used to name the property to remove.
            if (newid != null) {
                stateManager.CommonOperationsInterface.SetState(classRoom, me, props);
            }
            else {
                stateManager.CommonOperationsInterface.RemoveState(classRoom, me, props);
            }
        }

        /// <summary>
        /// Publishes the call state to everyone in classRoom as an integer; getUserState reads the
        /// same property back from each listed user.
        /// </summary>
        private void SetMyStateProperty(object newstate) {
            if (stateManager == null)
                return;

            IUser me = null;
            stateManager.WhoAmI(ref me);
            PropertyBag props = new PropertyBag();
            // Cast to int before storing, so the property holds a plain number.
            props.Add("myState", (int)newstate);
            props.VisibleToAll = true;
            stateManager.CommonOperationsInterface.SetState(classRoom, me, props);
        }

        /// <summary>
        /// Draws each user row. The partner's row is bold and coloured by that user's published
        /// state. The selected row uses the selection colour, or a darker shade of the partner
        /// colour.
        /// </summary>
        private void onListDrawItem(object sender, DrawItemEventArgs e) {
            try {
                // A redraw can arrive with no valid item, for example while the list is being
                // emptied.
                if (e.Index < 0 || listBox1.Items.Count == 0)
                    return;

                e.DrawBackground();
                StringFormat drawFormat = new StringFormat();
                drawFormat.Alignment = StringAlignment.Center; // adjust automaticall to item height

                ListBox lb = (ListBox)sender;
                IUser user = (IUser)lb.Items[e.Index];
                string name = getUserName(user);
                PhoneState userState = getUserState(user);

                bool bReady = false;
                Color color = Color.White;
                FontStyle style = FontStyle.Regular;
                // Rows other than the partner stay white whatever their state; only the icon shows
                // their state.
                if (user.Equals(callDestination)) {
                    bReady = true;
                    style = FontStyle.Bold;
                }

                Icon userIcon = null;
            
                switch (userState) {
                    case PhoneState.Calling: 
                    case PhoneState.Ringing:
                        if (bReady) color = ExclusiveControlDefinitions.READYCOLOR;
                        userIcon = ringIcon;
                        break;

                    case PhoneState.InACall:
                        if (bReady) color = ExclusiveControlDefinitions.READYCOLOR;
                        userIcon = callIcon;
                        break;

                    case PhoneState.SetupCall:
                    case PhoneState.WaitSetupCall:
                        if (bReady) color = ExclusiveControlDefinitions.ACTIVECOLOR;
                        userIcon = ringIcon;
                        break;

                    case PhoneState.None:
                        break;
                }

                // For the partner row the colour is darkened by 45 per channel, floored at 0. For
                // example, an idle partner's white row (255,255,255) becomes (210,210,210) when
                // selected.
                if (listBox1.SelectedIndex == e.Index) {
                    if (!bReady)
                        color = ExclusiveControlDefinitions.SELECTIONCOLOR;
                    else
                        color = Color.FromArgb (Math.Max(0, color.R - 45), Math.Max(0, color.G - 45), Math.Max(0, color.B - 45));
                }

                
                // The brush and font are disposed right after use, since a draw runs for every
                // visible row on each repaint.
                using (SolidBrush brush = new SolidBrush(color))
                    e.Graphics.FillRectangle(brush, e.Bounds);
                using (Font font = new Font(FONTFAMILY, 9, style))
                    e.Graphics.DrawString(name, 
                                          font, 
                                          Brushes.Black, 
                                          e.Bounds, 
                                          drawFormat);
                drawFormat.Dispose();

                if (userIcon != null)
                    e.Graphics.DrawIcon(userIcon, e.Bounds.X, e.Bounds.Y);

            }
            catch (Exception ex) { ex.ToString (); }// eat it, when the list is changed while updating, will get an exception
        }

        /// <summary>
        /// A new selection can change whether Call is allowed; the refresh moves the selection
        /// highlight drawn by onListDrawItem.
        /// </summary>
        private void onListSelectionChanged(object sender, EventArgs e) {
            try {
                updateUI(); 

                ListBox lb = (ListBox)sender;
                lb.Refresh();
            }
            catch (Exception ex) { ex.ToString(); }// eat it, when the list is changed while updating, will get an exception
        }
        
    }
}
