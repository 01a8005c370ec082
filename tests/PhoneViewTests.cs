/*
 * Xunit tests that drive three PhoneViews through a stub StateServer in one process. Each test
 * gets a fresh instance, so the constructor builds a new server, form and set of views every time,
 * and Dispose tears them down. The helpers reach into each view by control name (listBox1,
 * buttonCall, buttonDecline, the speaker pictures), by reflection on protected methods and on the
 * private field eoc. A call is made by selecting the classmate and clicking the caller's
 * buttonCall, and accepted by clicking the callee's buttonCall. The server raises its events
 * synchronously, so both views' states can be checked right after a click; the auto-answer test
 * alone waits on a timer thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Audio;
using CMCCommon;
using PhoneControl;
using STM;
using STM.Enums;
using STM.Objects;
using Xunit;

// Three students, each with a MyInformation classroom of their own listed first, then one
// classroom with its group session, and a PhoneView for each, connected as the example connects it.
public class PhoneViewTests : IDisposable {
    private readonly StateServer server = new StateServer();
    private readonly Form form = new Form();
    private readonly IClassRoom room;
    private readonly ISession group;
    private readonly IUser ann, bob, cid;
    private readonly Dictionary<IUser, IStateManager> managers = new Dictionary<IUser, IStateManager>();
    private readonly PhoneView a, b, c;

    /// <summary>
    /// Every MyInformation classroom is created before "Classroom", so each student's ClassRoomList
    /// holds a MyInformation entry ahead of the real classroom. The hash code keeps the three names
    /// distinct, and each still starts with the constant.
    /// </summary>
    public PhoneViewTests() {
        ann = new User("Ann", UserType.Student);
        bob = new User("Bob", UserType.Student);
        cid = new User("Cid", UserType.Student);
        foreach (IUser user in new[] { ann, bob, cid })
            server.AddUser(server.CreateClassRoom(CMCCommonDefs.CMC_SYSC_MYINFO + " " + user.GetHashCode()), user);

        room = server.CreateClassRoom("Classroom");
        group = server.CreateSession(room, "Group", SessionType.GroupSession);
        a = Join(ann);
        b = Join(bob);
        c = Join(cid);
        form.Show();
    }

    /// <summary>
    /// The user joins the classroom and group before connecting and so never hears of their own
    /// arrival. Views connected earlier do hear it: Ann's view hears Bob and Cid arrive.
    /// </summary>
    private PhoneView Join(IUser user) {
        server.AddUser(room, user);
        server.AddUserToSession(room, group, user);
        PhoneView view = new PhoneView();
        form.Controls.Add(view);
        managers[user] = server.Connect(user);
        view.SetSTMInterface(managers[user]);
        view.SetGroup(group);
        view.SetCommand(CommandType.Enable);
        return view;
    }

    /// <summary>
    /// Disable ends any call still open and leaves both sides idle, as
    /// HostCommandsDisablePauseAndDrop shows, before the form and its views go.
    /// </summary>
    public void Dispose() {
        foreach (PhoneView view in new[] { a, b, c })
            view.SetCommand(CommandType.Disable);
        form.Dispose();
    }

    private static ListBox List(PhoneView view) {
        return (ListBox)view.Controls["listBox1"];
    }

    private static void Click(PhoneView view, string button) {
        // OnClick is protected on Control, so it is invoked by reflection. The stub Button raises
        // EventButton from it only while enabled, so clicking a disabled button does nothing, as a
        // real click would.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view.Controls[button], new object[] { EventArgs.Empty });
    }

    /// <summary>
    /// The classmate is selected first because buttonCall is enabled only while an idle classmate
    /// is selected.
    /// </summary>
    private static void Call(PhoneView view, IUser user) {
        List(view).SelectedItem = user;
        Click(view, "buttonCall");
    }

    /// <summary>
    /// While the callee is Ringing, its buttonCall accepts the call, and both sides reach InACall
    /// before the click returns.
    /// </summary>
    private void Connect(PhoneView caller, PhoneView callee, IUser calleeUser) {
        Call(caller, calleeUser);
        Click(callee, "buttonCall");
        Assert.Equal(PhoneState.InACall, caller.State);
        Assert.Equal(PhoneState.InACall, callee.State);
    }

    private static object Property(IUser user, string name) {
        return user.StateListInterface.GetProperty(name);
    }

    private ISession CallSession(IUser user) {
        // Matches the callSessionID that the view stored in the user's state. Single throws when
        // there is no such session or more than one.
        return ((ClassRoom)room).Sessions.Single(s => s.SessionId == (string)Property(user, "callSessionID"));
    }

    private static ExternalOutputControl Output(PhoneView view) {
        return (ExternalOutputControl)typeof(PhoneView).GetField("eoc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
    }

    private static bool Enabled(PhoneView view, string button) {
        return view.Controls[button].Enabled;
    }

    /// <summary>
    /// Only states raised after this call are collected.
    /// </summary>
    private static List<PhoneState> Record(PhoneView view) {
        List<PhoneState> states = new List<PhoneState>();
        view.OnCallStateChanged += (state, partner) => states.Add(state);
        return states;
    }

    private static void AssertIdle(params PhoneView[] views) {
        foreach (PhoneView view in views)
            Assert.Equal(PhoneState.None, view.State);
    }

    [Fact]
    public void JoinListsTheOtherStudentsFollowsTheGroupAndUnhooks() {
        // Ann sees only the others, in the order they joined.
        Assert.Equal(new object[] { bob, cid }, List(a).Items.Cast<object>());

        IUser dan = new User("Dan", UserType.Student);
        server.AddUser(room, dan);
        server.AddUserToSession(room, group, dan);
        server.RemoveUserFromSession(room, group, bob);
        // Dan is appended and Bob removed, following the group's session events.
        Assert.Equal(new object[] { cid, dan }, List(a).Items.Cast<object>());

        IUser eve = new User("Eve", UserType.Student); // the state manager's events come on its own thread
        server.AddUser(room, eve);
        // With this set, touching a control from the worker thread throws, and the worker would
        // report the exception.
        Control.CheckForIllegalCrossThreadCalls = true;
        Exception error = null;
        Thread worker = new Thread(() => error = Xunit.Record.Exception(() => server.AddUserToSession(room, group, eve)));
        worker.Start();
        worker.Join();
        Assert.Null(error);
        // Eve is looked for only after DoEvents has processed pending messages on the test thread.
        Application.DoEvents();
        Assert.Equal(new object[] { cid, dan, eve }, List(a).Items.Cast<object>());

        // After the interface is set to null, Cid's call still reaches Ann's connection, but her
        // view no longer reacts to it.
        a.SetSTMInterface(null);
        Call(c, ann);
        Assert.Equal(PhoneState.Calling, c.State);
        Assert.Equal(PhoneState.None, a.State);
    }

    [Fact]
    public void CallRingsTheClassmate() {
        IUser partner = null;
        b.OnCallStateChanged += (state, user) => partner = user;
        Call(a, bob);

        Assert.Equal(PhoneState.Calling, a.State);
        Assert.Equal(PhoneState.Ringing, b.State);
        Assert.Equal(ann, partner);
        // The state is published as the int value of PhoneState.
        Assert.Equal((int)PhoneState.Calling, Property(ann, "myState"));
        Assert.Equal((int)PhoneState.Ringing, Property(bob, "myState"));
        Assert.EndsWith("ringtone.wav", Output(a).FileName);
        Assert.EndsWith("ringtone.wav", Output(b).FileName);
    }

    [Fact]
    public void AcceptJoinsBothToANewCallSession() {
        List<PhoneState> caller = Record(a), callee = Record(b);
        Connect(a, b, bob);

        // The caller passes through WaitSetupCall while the callee passes through SetupCall; both
        // end InACall.
        Assert.Equal(new[] { PhoneState.Calling, PhoneState.WaitSetupCall, PhoneState.InACall }, caller.ToArray());
        Assert.Equal(new[] { PhoneState.Ringing, PhoneState.SetupCall, PhoneState.InACall }, callee.ToArray());
        Assert.Equal(Property(bob, "callSessionID"), Property(ann, "callSessionID"));
        ISession session = CallSession(ann);
        Assert.Contains(ann, session.UserListInterface);
        Assert.Contains(bob, session.UserListInterface);
        // A non-null AudioProperties shows that StartAudio was called on the call session.
        Assert.NotNull(((Session)session).AudioProperties);
        Assert.EndsWith("phonepickup.wav", Output(a).FileName);
        Assert.EndsWith("phonepickup.wav", Output(b).FileName);
    }

    [Fact]
    public void AutoAnswerAcceptsOnceTheFirstRingEnds() {
        b.AutoAnswer = true;
        Call(a, bob);
        Assert.Equal(PhoneState.Ringing, b.State);

        // The stub output raises the end of the ring from its timer thread once the WAV's length
        // has passed. Messages are pumped every 10 ms for up to 10 seconds while waiting.
        DateTime deadline = DateTime.Now.AddSeconds(10);
        while (b.State != PhoneState.InACall && DateTime.Now < deadline) {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.Equal(PhoneState.InACall, b.State);
        Assert.Equal(PhoneState.InACall, a.State);
    }

    [Fact]
    public void DeclineCancelAndHangUpEndTheCallOnBothSides() {
        Call(a, bob);
        // Bob declines while ringing.
        Click(b, "buttonDecline");
        AssertIdle(a, b);
        Assert.EndsWith("phonehangup.wav", Output(a).FileName);

        Call(a, bob);
        // Ann cancels her own ring.
        Click(a, "buttonDecline");
        AssertIdle(a, b);

        Connect(a, b, bob);
        ISession session = CallSession(ann);
        object reply = null;
        // Cid listens on his own connection. SendObject raises only on the destination's
        // connection, so Ann's reply arrives before SendObject returns.
        managers[cid].CommonOperationsInterface.Events.eventUserObjectReceived += (sender, cr, obj) => reply = obj;
        managers[cid].CommonOperationsInterface.SendObject(room, ann, new PhoneCommandObject(PhoneCommand.CallMe, string.Empty));
        Assert.Equal(PhoneCommand.Decline, ((PhoneCommandObject)reply).command); // busy: Ann declines Cid by herself
        Assert.Equal(PhoneState.InACall, a.State);

        Click(a, "buttonDecline");
        AssertIdle(a, b);
        // Hanging up deletes the call session and removes callSessionID from both users.
        Assert.DoesNotContain(session, ((ClassRoom)room).Sessions);
        Assert.Null(Property(ann, "callSessionID"));
        Assert.Null(Property(bob, "callSessionID"));
        Assert.EndsWith("phonehangup.wav", Output(b).FileName);
    }

    [Fact]
    public void HostCommandsDisablePauseAndDrop() {
        List<MainState> reported = new List<MainState>();
        a.OnActivityStateChanged += state => reported.Add(state);
        Call(a, bob);
        // A pause before the call is accepted drops the call and greys Bob's buttonCall.
        b.SetCommand(CommandType.Pause); // not yet connected: dropped
        AssertIdle(a, b);
        Assert.False(Enabled(b, "buttonCall"));
        b.SetCommand(CommandType.Enable);

        Connect(a, b, bob);
        // A pause during a call keeps the call but mutes Ann's microphone through her state and
        // greys buttonDecline.
        a.SetCommand(CommandType.Pause); // connected: kept, muted
        Assert.Equal(PhoneState.InACall, a.State);
        Assert.Equal(true, Property(ann, CMCCommonDefs.CMC_AUDIO_MIC_MUTE));
        Assert.False(Enabled(a, "buttonDecline"));

        a.SetCommand(CommandType.Enable);
        Assert.Equal(false, Property(ann, CMCCommonDefs.CMC_AUDIO_MIC_MUTE));
        Assert.True(Enabled(a, "buttonDecline"));

        a.SetCommand(CommandType.Disable);
        AssertIdle(a, b);
        Assert.False(Enabled(a, "buttonCall"));
        // The Enable in Join came before this handler was added, so only the three later commands
        // are reported.
        Assert.Equal(new[] { MainState.Paused, MainState.Enabled, MainState.Disabled }, reported.ToArray());
    }

    /// <summary>
    /// Invokes the protected OnDrawItem so the view's own drawing paints row index into a bitmap
    /// one row high.
    /// </summary>
    private static Bitmap DrawRow(PhoneView view, int index) {
        ListBox list = List(view);
        Bitmap row = new Bitmap(list.Width, list.ItemHeight);
        using (Graphics g = Graphics.FromImage(row)) {
            DrawItemEventArgs e = new DrawItemEventArgs(g, list.Font, new Rectangle(Point.Empty, row.Size), index, DrawItemState.None);
            typeof(ListBox).GetMethod("OnDrawItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { e });
        }
        return row;
    }

    private static Icon FlatIcon(Color color) {
        Bitmap bitmap = new Bitmap(16, 16);
        using (Graphics g = Graphics.FromImage(bitmap))
            g.Clear(color);
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Samples the background 3 pixels from the right at mid-height and the icon at (8, 8) inside
    /// the 16-pixel icon spot. It then looks between x 20 and Width - 20 for at least one dark
    /// pixel (brightness below 0.3) from the name text.
    /// </summary>
    private static void AssertRow(PhoneView view, int index, Color background, Color icon) {
        Bitmap row = DrawRow(view, index);
        Assert.Equal(background.ToArgb(), row.GetPixel(row.Width - 3, row.Height / 2).ToArgb());
        Assert.Equal(icon.ToArgb(), row.GetPixel(8, 8).ToArgb());
        bool name = false;
        for (int x = 20; x < row.Width - 20; x++)
            name |= row.GetPixel(x, row.Height / 2).GetBrightness() < 0.3;
        Assert.True(name);
    }

    private static void AssertSpeakers(PhoneView view, bool on1, bool on2, bool off1, bool off2) {
        Assert.Equal(new[] { on1, on2, off1, off2 },
                     new[] { "pictureSpeakerOn1", "pictureSpeakerOn2", "pictureSpeakerOff1", "pictureSpeakerOff2" }.Select(name => view.Controls[name].Visible));
    }

    [Fact]
    public void RowsAndSpeakersShowTheCall() {
        a.SetControlIcon(ControlType.RingingIcon, FlatIcon(Color.Red));
        a.SetControlIcon(ControlType.InACallIcon, FlatIcon(Color.Blue));
        AssertSpeakers(a, false, false, false, false);
        Call(a, bob);

        Color ready = ExclusiveControlDefinitions.READYCOLOR;
        // Bob's row, selected by Call, is the ready colour darkened by 45 per channel, with blue
        // floored at 0. LightGreen (144, 238, 144) gives (99, 193, 99).
        AssertRow(a, 0, Color.FromArgb(ready.R - 45, ready.G - 45, Math.Max(0, ready.B - 45)), Color.Red);
        // The caller shows On1 and Off2 and the callee shows On2 and Off1; once connected, both On
        // pictures show.
        AssertSpeakers(a, true, false, false, true);
        AssertSpeakers(b, false, true, true, false);

        List(a).SelectedItem = cid;
        AssertRow(a, 0, ready, Color.Red);
        // Cid has no call, so the selection colour also fills the icon spot.
        AssertRow(a, 1, ExclusiveControlDefinitions.SELECTIONCOLOR, ExclusiveControlDefinitions.SELECTIONCOLOR);

        Click(b, "buttonCall");
        AssertRow(a, 0, ready, Color.Blue);
        AssertSpeakers(a, true, true, false, false);
    }

    [Fact]
    public void CallIsEnabledOnlyForAnIdleSelectedClassmateOrToAcceptARing() {
        Assert.False(Enabled(a, "buttonCall"));
        Assert.False(Enabled(a, "buttonDecline"));
        List(a).SelectedItem = cid;
        Assert.True(Enabled(a, "buttonCall"));

        Call(b, cid);
        // Cid is now busy, so Ann cannot call him even though he is selected.
        Assert.False(Enabled(a, "buttonCall"));
        Assert.False(Enabled(b, "buttonCall"));
        Assert.True(Enabled(b, "buttonDecline"));
        // The ringing callee has both buttons: buttonCall to accept and buttonDecline to refuse.
        Assert.True(Enabled(c, "buttonCall"));
        Assert.True(Enabled(c, "buttonDecline"));
    }

    [Fact]
    public void TheCallEndsWhenThePartnerLeavesOrThisUserChangesClassroom() {
        Connect(a, b, bob);
        // Bob leaving the call session ends the call on both sides.
        server.RemoveUserFromSession(room, CallSession(ann), bob);
        AssertIdle(a, b);

        Connect(a, b, bob);
        server.RemoveUser(room, bob);
        AssertIdle(a, b);

        Connect(a, c, cid);
        // Joining another classroom ends Cid's call.
        server.AddUser(server.CreateClassRoom("Other classroom"), cid);
        AssertIdle(c);
    }

    [Fact]
    public void ImagesBackgroundPlacementAndPlaybackDevice() {
        Bitmap image = new Bitmap(100, 40);
        // The button takes the image's size and is shown.
        a.SetControlImage(ControlType.ButtonCall, image, image, image, image);
        Assert.Equal(image.Size, a.Controls["buttonCall"].Size);
        Assert.True(a.Controls["buttonCall"].Visible);

        Bitmap background = new Bitmap(400, 300);
        a.SetBackgroundImage(background);
        // A null background keeps the one already set, and the view keeps that image's size.
        a.SetBackgroundImage(null);
        Assert.Equal(background, a.BackgroundImage);
        Assert.Equal(background.Size, a.Size);

        a.Show(new Point(10, 20));
        Assert.Equal(new Point(10, 20), a.Location);

        // The device name is passed on when the ring's output is opened.
        a.SetAudioPlaybackDevice("Headset");
        Call(a, bob);
        Assert.Equal("Headset", Output(a).Device);
        Assert.EndsWith("ringtone.wav", Output(a).FileName);
    }

    [Fact]
    public void DeclinesAndSessionsThatAreNotThisCallsAreIgnored() {
        Call(a, bob);
        // A Decline from someone other than the caller leaves Bob ringing.
        managers[cid].CommonOperationsInterface.SendObject(room, bob, new PhoneCommandObject(PhoneCommand.Decline, string.Empty));
        Assert.Equal(PhoneState.Ringing, b.State);

        Click(b, "buttonCall");
        managers[cid].CommonOperationsInterface.CreateSession(room, "Other", SessionType.CallSession);
        // Creating and deleting a session other than the call's own leaves the call up.
        managers[cid].CommonOperationsInterface.DeleteSession(room, ((ClassRoom)room).Sessions.Last());
        Assert.Equal(PhoneState.InACall, a.State);
        Assert.Equal(PhoneState.InACall, b.State);
    }

    [Fact]
    public void MyInformationIsSkippedAndOnlyOtherStudentsAreListed() {
        IUser teacher = new User("Teacher", UserType.Teacher);
        server.AddUser(room, teacher);
        server.AddUserToSession(room, group, teacher);
        Assert.Equal(new object[] { bob, cid }, List(a).Items.Cast<object>());

        // Unlike the classroom change in
        // TheCallEndsWhenThePartnerLeavesOrThisUserChangesClassroom, a classroom named
        // MyInformation leaves the call up.
        Connect(a, b, bob); // the session and myState go to the classroom, not to MyInformation
        Assert.Equal((int)PhoneState.InACall, Property(ann, "myState"));
        server.AddUser(server.CreateClassRoom(CMCCommonDefs.CMC_SYSC_MYINFO), ann);
        Assert.Equal(PhoneState.InACall, a.State);
    }

    [Fact]
    public void TheSameInterfaceTwiceHooksItsEventsOnce() {
        // If the handlers were hooked a second time, each event would reach Ann's view twice. The
        // test expects a single ring to leave Ann Ringing and Cid Calling.
        a.SetSTMInterface(managers[ann]); // the second time: Join set it first
        Call(c, ann);
        Assert.Equal(PhoneState.Ringing, a.State);
        Assert.Equal(PhoneState.Calling, c.State);
    }
}
