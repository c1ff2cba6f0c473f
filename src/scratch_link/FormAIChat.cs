/*
 * Shows chat lines from AI sessions and sends the operator's typed reply to the one session set
 * through SetAISession. AddReceivedMessage may be called from any thread and re-posts itself onto
 * the window's thread. The Send button is also the Accept button, so Enter presses it; it sends
 * only non-blank text while a session is set, then clears the box.
 */
using System;
using System.Windows.Forms;

namespace scratch_link
{
  public class FormAIChat : Form
  {
    private TextBox textBoxHistory;

    private TextBox textBoxReply;

    private Button buttonSend;

    /// <summary>
    /// The session that replies go to; null when there is none.
    /// </summary>
    private AISession aiSession;

    public FormAIChat()
    {
      this.InitializeComponent();
    }

    public AISession AISession => this.aiSession;

    public void SetAISession(AISession session)
    {
      this.aiSession = session;
    }

    /// <summary>
    /// Sessions call this from socket threads, so the line is appended on the window's thread.
    /// </summary>
    public void AddReceivedMessage(string message)
    {
      if (this.InvokeRequired)
      {
        this.BeginInvoke(new Action<string>(this.AddReceivedMessage), message);
        return;
      }
      this.textBoxHistory.AppendText(message + Environment.NewLine);
    }

    private void buttonSend_Click(object sender, EventArgs e)
    {
      string reply = this.textBoxReply.Text;
      if (this.aiSession == null || string.IsNullOrWhiteSpace(reply))
      {
        return;
      }
      this.aiSession.SendMessageToClient(reply);
      this.textBoxReply.Clear();
    }

    private void InitializeComponent()
    {
      this.textBoxHistory = new System.Windows.Forms.TextBox();
      this.textBoxReply = new System.Windows.Forms.TextBox();
      this.buttonSend = new System.Windows.Forms.Button();
      this.SuspendLayout();
      //
      // textBoxHistory
      //
      this.textBoxHistory.Location = new System.Drawing.Point(12, 12);
      this.textBoxHistory.Multiline = true;
      this.textBoxHistory.Name = "textBoxHistory";
      this.textBoxHistory.ReadOnly = true;
      this.textBoxHistory.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.textBoxHistory.Size = new System.Drawing.Size(460, 300);
      this.textBoxHistory.TabIndex = 0;
      //
      // textBoxReply
      //
      this.textBoxReply.Location = new System.Drawing.Point(12, 324);
      this.textBoxReply.Name = "textBoxReply";
      this.textBoxReply.Size = new System.Drawing.Size(379, 21);
      this.textBoxReply.TabIndex = 1;
      //
      // buttonSend
      //
      this.buttonSend.Location = new System.Drawing.Point(397, 323);
      this.buttonSend.Name = "buttonSend";
      this.buttonSend.Size = new System.Drawing.Size(75, 23);
      this.buttonSend.TabIndex = 2;
      this.buttonSend.Text = "Send";
      this.buttonSend.UseVisualStyleBackColor = true;
      this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
      //
      // FormAIChat
      //
      this.AcceptButton = this.buttonSend;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(484, 361);
      this.Controls.Add(this.buttonSend);
      this.Controls.Add(this.textBoxReply);
      this.Controls.Add(this.textBoxHistory);
      this.Name = "FormAIChat";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "AI Chat";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
