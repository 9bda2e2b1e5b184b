/*
 * Shows a row of six 24-pixel image buttons, each with a tooltip, whose click handlers pass a
 * fixed web address to OpenPage. InitializeComponent must run first, as the constructor does, to
 * create the buttons, load their images from the resources and wire the handlers.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;

namespace MaxQuant2.Forms {
	public class SocialMediaPanel: UserControl {
		private Button homepageButton;
		private Button twitterButton;
		private Button rssButton;
		private Button facebookButton;
		private Button linkedinButton;
		private Button googleButton;
		private ToolTip toolTip1;
		private System.ComponentModel.IContainer components = null;

		public SocialMediaPanel() {
			InitializeComponent();		    
		}

		/// <summary>
		/// Process.Start with a bare address relies on shell execution to open it with the
		/// registered handler.
		/// </summary>
		static void OpenPage(string url) {
			Process.Start(url);
		}

		private void HomepageButtonClick(object sender, System.EventArgs e) {
			OpenPage("http://www.project-home.example");
		}

		private void TwitterButtonClick(object sender, System.EventArgs e) {
			OpenPage("http://twitter.com/example-project");
		}

		private void RssButtonClick(object sender, System.EventArgs e) {
			OpenPage("http://www.project-home.example/rss.xml");
		}

		private void FacebookButtonClick(object sender, System.EventArgs e) {
			OpenPage("http://www.facebook.com/group.php?gid=000000000000000");
		}

		private void LinkedinButtonClick(object sender, System.EventArgs e) {
			OpenPage("http://www.linkedin.com/groups?gid=0000000&amp;trk=hb_side_g%3E%20&amp;trk=hb_side_g");
		}

		private void GoogleButtonClick(object sender, System.EventArgs e) { 
			OpenPage("http://groups.google.com/group/example-project-list?pli=1");
		}

		/// <summary>
		/// Disposes the container, which owns the tooltip, before the base control.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && ( components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof (SocialMediaPanel));
			this.homepageButton = new System.Windows.Forms.Button();
			this.twitterButton = new System.Windows.Forms.Button();
			this.rssButton = new System.Windows.Forms.Button();
			this.facebookButton = new System.Windows.Forms.Button();
			this.linkedinButton = new System.Windows.Forms.Button();
			this.googleButton = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// homepageButton
			// 
			this.homepageButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("homepageButton.BackgroundImage")));
			this.homepageButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.homepageButton.Location = new System.Drawing.Point(0, 0);
			this.homepageButton.Margin = new System.Windows.Forms.Padding(0);
			this.homepageButton.Name = "homepageButton";
			this.homepageButton.Size = new System.Drawing.Size(24, 24);
			this.homepageButton.TabIndex = 0;
			this.toolTip1.SetToolTip(this.homepageButton, "MaxQuant Homepage");
			this.homepageButton.UseVisualStyleBackColor = true;
			this.homepageButton.Click += new System.EventHandler(this.HomepageButtonClick);
			// 
			// twitterButton
			// 
			this.twitterButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("twitterButton.BackgroundImage")));
			this.twitterButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.twitterButton.Location = new System.Drawing.Point(23, 0);
			this.twitterButton.Margin = new System.Windows.Forms.Padding(0);
			this.twitterButton.Name = "twitterButton";
			this.twitterButton.Size = new System.Drawing.Size(24, 24);
			this.twitterButton.TabIndex = 1;
			this.toolTip1.SetToolTip(this.twitterButton, "MaxQuant on Twitter");
			this.twitterButton.UseVisualStyleBackColor = true;
			this.twitterButton.Click += new System.EventHandler(this.TwitterButtonClick);
			// 
			// rssButton
			// 
			this.rssButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("rssButton.BackgroundImage")));
			this.rssButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.rssButton.Location = new System.Drawing.Point(46, 0);
			this.rssButton.Name = "rssButton";
			this.rssButton.Size = new System.Drawing.Size(24, 24);
			this.rssButton.TabIndex = 2;
			this.toolTip1.SetToolTip(this.rssButton, "MaxQuant (RSS)");
			this.rssButton.UseVisualStyleBackColor = true;
			this.rssButton.Click += new System.EventHandler(this.RssButtonClick);
			// 
			// facebookButton
			// 
			this.facebookButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("facebookButton.BackgroundImage")));
			this.facebookButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.facebookButton.Location = new System.Drawing.Point(69, 0);
			this.facebookButton.Name = "facebookButton";
			this.facebookButton.Size = new System.Drawing.Size(24, 24);
			this.facebookButton.TabIndex = 3;
			this.toolTip1.SetToolTip(this.facebookButton, "MaxQuant on Facebook");
			this.facebookButton.UseVisualStyleBackColor = true;
			this.facebookButton.Click += new System.EventHandler(this.FacebookButtonClick);
			// 
			// linkedinButton
			// 
			this.linkedinButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("linkedinButton.BackgroundImage")));
			this.linkedinButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.linkedinButton.Location = new System.Drawing.Point(92, 0);
			this.linkedinButton.Name = "linkedinButton";
			this.linkedinButton.Size = new System.Drawing.Size(24, 24);
			this.linkedinButton.TabIndex = 4;
			this.toolTip1.SetToolTip(this.linkedinButton, "MaxQuant on LinkedIn");
			this.linkedinButton.UseVisualStyleBackColor = true;
			this.linkedinButton.Click += new System.EventHandler(this.LinkedinButtonClick);
			// 
			// googleButton
			// 
			this.googleButton.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("googleButton.BackgroundImage")));
			this.googleButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.googleButton.Location = new System.Drawing.Point(115, 0);
			this.googleButton.Name = "googleButton";
			this.googleButton.Size = new System.Drawing.Size(24, 24);
			this.googleButton.TabIndex = 5;
			this.toolTip1.SetToolTip(this.googleButton, "MaxQuant Google Group");
			this.googleButton.UseVisualStyleBackColor = true;
			this.googleButton.Click += new System.EventHandler(this.GoogleButtonClick);
			// 
			// SocialMediaPanel
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.Controls.Add(this.googleButton);
			this.Controls.Add(this.linkedinButton);
			this.Controls.Add(this.facebookButton);
			this.Controls.Add(this.rssButton);
			this.Controls.Add(this.twitterButton);
			this.Controls.Add(this.homepageButton);
			this.Name = "SocialMediaPanel";
			this.Size = new System.Drawing.Size(140, 24);
			this.ResumeLayout(false);

		}
	}
}
