// The host's part: the STM stand-in's server with one classroom, three students in its group
// session, and one window with a PhoneView for each student, connected as that student.
using System;
using System.Drawing;
using System.Windows.Forms;
using PhoneControl;
using STM;
using STM.Enums;
using STM.Objects;

namespace Example {
    static class Program {
        [STAThread]
        static void Main() {
            // Every connection made below is handed this server's own classroom, session and user
            // objects.
            StateServer server = new StateServer();
            IClassRoom room = server.CreateClassRoom("Classroom");
            // No connection exists yet, so no one hears of this session being created; each view
            // is given it through SetGroup instead.
            ISession group = server.CreateSession(room, "Group", SessionType.GroupSession);

            Form form = new Form();
            form.Text = "PhoneView example";
            form.AutoSize = true;

            string[] names = { "Ann", "Bob", "Cid" };
            for (int i = 0; i < names.Length; i++) {
                IUser student = new User(names[i], UserType.Student);
                // These calls raise on connections already made, so Ann's view hears Bob and Cid
                // arrive, while each student's own arrival comes before their connection.
                server.AddUser(room, student);
                server.AddUserToSession(room, group, student);

                PhoneView view = new PhoneView();
                // The views sit side by side 10 pixels apart, so the third starts at 2 * (Width +
                // 10); y 25 leaves room for the name label above.
                view.Location = new Point(i * (view.Width + 10), 25);
                form.Controls.Add(view);

                Label label = new Label();
                label.Text = names[i];
                label.Location = new Point(view.Left + 3, 5);
                form.Controls.Add(label);
                view.SetSTMInterface(server.Connect(student));
                view.SetGroup(group);
                view.SetControlIcon(ControlType.RingingIcon, RowIcon(SystemIcons.Exclamation));
                view.SetControlIcon(ControlType.InACallIcon, RowIcon(SystemIcons.Information));
                view.SetCommand(CommandType.Enable);
            }

            Application.Run(form);
        }

        // A row is 16 pixels high.
        static Icon RowIcon(Icon icon) {
            // Scales the icon's bitmap to 16 by 16 pixels and makes an icon from it.
            return Icon.FromHandle(new Bitmap(icon.ToBitmap(), 16, 16).GetHicon());
        }
    }
}
