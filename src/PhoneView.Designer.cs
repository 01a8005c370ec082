namespace PhoneControl {
    partial class PhoneView {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.buttonCall = new ButtonControl.Button();
            this.buttonDecline = new ButtonControl.Button();
            this.pictureSpeakerOff1 = new System.Windows.Forms.PictureBox();
            this.pictureSpeakerOff2 = new System.Windows.Forms.PictureBox();
            this.pictureSpeakerOn1 = new System.Windows.Forms.PictureBox();
            this.pictureSpeakerOn2 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOff1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOff2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOn1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOn2)).BeginInit();
            this.SuspendLayout();
            // 
            // listBox1
            // 
            this.listBox1.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.listBox1.FormattingEnabled = true;
            this.listBox1.ItemHeight = 16;
            this.listBox1.Location = new System.Drawing.Point(3, 3);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(136, 212);
            this.listBox1.TabIndex = 0;
            this.listBox1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.onListDrawItem);
            this.listBox1.SelectedIndexChanged += new System.EventHandler(this.onListSelectionChanged);
            // 
            // buttonCall
            // 
            this.buttonCall.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.buttonCall.ButtonImage = null;
            this.buttonCall.ButtonText = "";
            this.buttonCall.ColorizeWith = System.Drawing.Color.Empty;
            this.buttonCall.Invisible = false;
            this.buttonCall.InvisibleTouched = false;
            this.buttonCall.Location = new System.Drawing.Point(155, 180);
            this.buttonCall.Name = "buttonCall";
            this.buttonCall.Size = new System.Drawing.Size(84, 35);
            this.buttonCall.Status = ButtonControl.ButtonStateType.Disabled;
            this.buttonCall.TabIndex = 1;
            this.buttonCall.Tooltip = "";
            this.buttonCall.Visible = false;
            this.buttonCall.EventButton += new ButtonControl.MyEventHandler(this.onButtonCall);
            // 
            // buttonDecline
            // 
            this.buttonDecline.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            this.buttonDecline.ButtonImage = null;
            this.buttonDecline.ButtonText = "";
            this.buttonDecline.ColorizeWith = System.Drawing.Color.Empty;
            this.buttonDecline.Invisible = false;
            this.buttonDecline.InvisibleTouched = false;
            this.buttonDecline.Location = new System.Drawing.Point(254, 180);
            this.buttonDecline.Name = "buttonDecline";
            this.buttonDecline.Size = new System.Drawing.Size(84, 35);
            this.buttonDecline.Status = ButtonControl.ButtonStateType.Disabled;
            this.buttonDecline.TabIndex = 2;
            this.buttonDecline.Tooltip = "";
            this.buttonDecline.Visible = false;
            this.buttonDecline.EventButton += new ButtonControl.MyEventHandler(this.onButtonDecline);
            // 
            // pictureSpeakerOff1
            // 
            this.pictureSpeakerOff1.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.pictureSpeakerOff1.Location = new System.Drawing.Point(155, 3);
            this.pictureSpeakerOff1.Name = "pictureSpeakerOff1";
            this.pictureSpeakerOff1.Size = new System.Drawing.Size(48, 39);
            this.pictureSpeakerOff1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureSpeakerOff1.TabIndex = 3;
            this.pictureSpeakerOff1.TabStop = false;
            // 
            // pictureSpeakerOff2
            // 
            this.pictureSpeakerOff2.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.pictureSpeakerOff2.Location = new System.Drawing.Point(209, 3);
            this.pictureSpeakerOff2.Name = "pictureSpeakerOff2";
            this.pictureSpeakerOff2.Size = new System.Drawing.Size(48, 39);
            this.pictureSpeakerOff2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureSpeakerOff2.TabIndex = 4;
            this.pictureSpeakerOff2.TabStop = false;
            // 
            // pictureSpeakerOn1
            // 
            this.pictureSpeakerOn1.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.pictureSpeakerOn1.Location = new System.Drawing.Point(155, 48);
            this.pictureSpeakerOn1.Name = "pictureSpeakerOn1";
            this.pictureSpeakerOn1.Size = new System.Drawing.Size(48, 39);
            this.pictureSpeakerOn1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureSpeakerOn1.TabIndex = 5;
            this.pictureSpeakerOn1.TabStop = false;
            // 
            // pictureSpeakerOn2
            // 
            this.pictureSpeakerOn2.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.pictureSpeakerOn2.Location = new System.Drawing.Point(209, 48);
            this.pictureSpeakerOn2.Name = "pictureSpeakerOn2";
            this.pictureSpeakerOn2.Size = new System.Drawing.Size(48, 39);
            this.pictureSpeakerOn2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureSpeakerOn2.TabIndex = 6;
            this.pictureSpeakerOn2.TabStop = false;
            // 
            // PhoneView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pictureSpeakerOn2);
            this.Controls.Add(this.pictureSpeakerOn1);
            this.Controls.Add(this.pictureSpeakerOff2);
            this.Controls.Add(this.pictureSpeakerOff1);
            this.Controls.Add(this.buttonDecline);
            this.Controls.Add(this.buttonCall);
            this.Controls.Add(this.listBox1);
            this.Name = "PhoneView";
            this.Size = new System.Drawing.Size(359, 220);
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOff1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOff2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOn1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureSpeakerOn2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ListBox listBox1;
        private ButtonControl.Button buttonCall;
        private ButtonControl.Button buttonDecline;
        private System.Windows.Forms.PictureBox pictureSpeakerOff1;
        private System.Windows.Forms.PictureBox pictureSpeakerOff2;
        private System.Windows.Forms.PictureBox pictureSpeakerOn1;
        private System.Windows.Forms.PictureBox pictureSpeakerOn2;
    }
}
