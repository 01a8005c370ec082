// Stand-in for the image button library (ButtonControl): a Windows Forms control that paints the
// first of its images while enabled and the last while not, and raises EventButton on a click.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ButtonControl {
    public enum ButtonStateType { Disabled }

    public enum ButtonProperty { EnableButton }

    public enum EventTypeButton { PrimaryClick }

    public class MyEventArgs : EventArgs {
        public MyEventArgs(EventTypeButton e) {
            Event = e;
        }

        public EventTypeButton Event { get; }
    }

    public delegate void MyEventHandler(object sender, MyEventArgs e);

    public class Button : Control {
        private Image[] images;

        public event MyEventHandler EventButton;

        public Image ButtonImage { get; set; }
        public string ButtonText { get; set; }
        public Color ColorizeWith { get; set; }
        public bool Invisible { get; set; }
        public bool InvisibleTouched { get; set; }
        public ButtonStateType Status { get; set; }
        public string Tooltip { get; set; }

        public void SetImages(Image[] images) {
            this.images = images;
            Invalidate();
        }

        /// <summary>
        /// EnableButton shows or hides the button.
        /// </summary>
        public void SetProperty(ButtonProperty property, bool value) {
            if (property == ButtonProperty.EnableButton)
                Visible = value;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (images != null)
                e.Graphics.DrawImage(Enabled ? images[0] : images[images.Length - 1], ClientRectangle);
        }

        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            if (Enabled)
                EventButton?.Invoke(this, new MyEventArgs(EventTypeButton.PrimaryClick));
        }
    }
}
