using System;
using System.Windows.Forms;

namespace ZR6ArchiveUpdate
{
    /// <summary>
    /// The lesson shown at start-up: four pages, each a picture and a sentence, that show how to
    /// connect the ZR-6 and start it in its boot loader. Finish opens the opening screen.
    /// </summary>
    public class LessonWizardStart : Form
    {
        //---------------------------------------------
        // member variables
        private System.Drawing.Bitmap[] m_pagePictures;
        private string[] m_pageTexts = new string[]
        {
            "Connect the ZR-6 to a serial port of this computer with the DB-9 serial cable.",
            "A computer without a serial port, such as most laptops, connects through a USB to serial adapter.",
            "Turn the ZR-6 off and set its switch down.",
            "Turn the ZR-6 on with its power button: it starts in its boot loader, ready for the update."
        };
        private int m_page = 0;

        //---------------------------------------------
        // methods
        public LessonWizardStart()
        {
            InitializeComponent();

            m_pagePictures = new System.Drawing.Bitmap[]
            {
                Properties.Resources.DB_9_Serial_Connection,
                Properties.Resources.USB_connecting_to_laptop,
                Properties.Resources.ZR_6_switch_down,
                Properties.Resources.ZR_6_power_button_Screen
            };
            ShowPage();
        }
        private void ShowPage()
        {
            pictureBox_Page.Image = m_pagePictures[m_page];
            label_Page.Text = m_pageTexts[m_page];
            button_Back.Enabled = (m_page > 0);
            button_Next.Text = (m_page == m_pagePictures.Length - 1) ? "Finish" : "Next >";
        }
        private void button_Back_Click(object sender, EventArgs e)
        {
            m_page--;
            ShowPage();
        }
        private void button_Next_Click(object sender, EventArgs e)
        {
            if (m_page < m_pagePictures.Length - 1)
            {
                m_page++;
                ShowPage();
            }
            else
            {
                // The lesson is the first form, so closing it after the opening screen ends the
                // program.
                Program.SetRegistryKey(checkBox_DoNotShow.Checked);
                Hide();
                new Form_OpeningScreen(true).ShowDialog();
                Close();
            }
        }

        //---------------------------------------------
        // form layout
        private System.Windows.Forms.PictureBox pictureBox_SideBar;
        private System.Windows.Forms.PictureBox pictureBox_Page;
        private System.Windows.Forms.Label label_Page;
        private System.Windows.Forms.CheckBox checkBox_DoNotShow;
        private System.Windows.Forms.Button button_Back;
        private System.Windows.Forms.Button button_Next;

        private void InitializeComponent()
        {
            this.pictureBox_SideBar = new System.Windows.Forms.PictureBox();
            this.pictureBox_Page = new System.Windows.Forms.PictureBox();
            this.label_Page = new System.Windows.Forms.Label();
            this.checkBox_DoNotShow = new System.Windows.Forms.CheckBox();
            this.button_Back = new System.Windows.Forms.Button();
            this.button_Next = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pictureBox_SideBar
            // 
            this.pictureBox_SideBar.Image = Properties.Resources.SideBar_136x372;
            this.pictureBox_SideBar.Location = new System.Drawing.Point(0, 0);
            this.pictureBox_SideBar.Name = "pictureBox_SideBar";
            this.pictureBox_SideBar.Size = new System.Drawing.Size(136, 372);
            this.pictureBox_SideBar.TabStop = false;
            // 
            // pictureBox_Page
            // 
            this.pictureBox_Page.Location = new System.Drawing.Point(156, 16);
            this.pictureBox_Page.Name = "pictureBox_Page";
            this.pictureBox_Page.Size = new System.Drawing.Size(320, 240);
            this.pictureBox_Page.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox_Page.TabStop = false;
            // 
            // label_Page
            // 
            this.label_Page.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_Page.Location = new System.Drawing.Point(156, 264);
            this.label_Page.Name = "label_Page";
            this.label_Page.Size = new System.Drawing.Size(320, 52);
            this.label_Page.TabIndex = 0;
            // 
            // checkBox_DoNotShow
            // 
            this.checkBox_DoNotShow.AutoSize = true;
            this.checkBox_DoNotShow.Location = new System.Drawing.Point(156, 340);
            this.checkBox_DoNotShow.Name = "checkBox_DoNotShow";
            this.checkBox_DoNotShow.TabIndex = 3;
            this.checkBox_DoNotShow.Text = "Do not show this lesson again";
            // 
            // button_Back
            // 
            this.button_Back.Location = new System.Drawing.Point(320, 336);
            this.button_Back.Name = "button_Back";
            this.button_Back.Size = new System.Drawing.Size(75, 23);
            this.button_Back.TabIndex = 2;
            this.button_Back.Text = "< Back";
            this.button_Back.Click += new System.EventHandler(this.button_Back_Click);
            // 
            // button_Next
            // 
            this.button_Next.Location = new System.Drawing.Point(401, 336);
            this.button_Next.Name = "button_Next";
            this.button_Next.Size = new System.Drawing.Size(75, 23);
            this.button_Next.TabIndex = 1;
            this.button_Next.Text = "Next >";
            this.button_Next.Click += new System.EventHandler(this.button_Next_Click);
            // 
            // LessonWizardStart
            // 
            this.AcceptButton = this.button_Next;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(492, 372);
            this.Controls.Add(this.pictureBox_SideBar);
            this.Controls.Add(this.pictureBox_Page);
            this.Controls.Add(this.label_Page);
            this.Controls.Add(this.checkBox_DoNotShow);
            this.Controls.Add(this.button_Back);
            this.Controls.Add(this.button_Next);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "LessonWizardStart";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ZR-6 Firmware Update - Lesson";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
