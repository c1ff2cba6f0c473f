using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Strings;

namespace scratch_link
{
  public class FormSetting : Form
  {
    public short ResultRssi;

    private IContainer components;

    private Button buttonOk;

    private Button buttonCancel;

    private Label labelRssi;

    private TrackBar trackBarRssi;

    private Label labelRssiValue;

    private Label labelMinimum;

    private Label labelMaximum;

    public FormSetting()
    {
      this.InitializeComponent();
    }

    private void trackBarRssi_Scroll(object sender, EventArgs e)
    {
      labelRssiValue.Text = this.trackBarRssi.Value.ToString() + StringTable.FOOLzSYTZ7(3388);
    }

    private void buttonOk_Click(object sender, EventArgs e)
    {
      this.ResultRssi = (short)this.trackBarRssi.Value;
      this.Close();
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
      this.Close();
    }

    private void FormSetting_Shown(object sender, EventArgs e)
    {
      if (this.ResultRssi < this.trackBarRssi.Minimum)
      {
        this.trackBarRssi.Value = this.trackBarRssi.Minimum;
      }
      else if (this.ResultRssi > this.trackBarRssi.Maximum)
      {
        this.trackBarRssi.Value = this.trackBarRssi.Maximum;
      }
      else
      {
        this.trackBarRssi.Value = this.ResultRssi;
      }
      labelRssiValue.Text = this.trackBarRssi.Value.ToString() + StringTable.FOOLzSYTZ7(3388);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(scratch_link.FormSetting));
      buttonOk = new System.Windows.Forms.Button();
      buttonCancel = new System.Windows.Forms.Button();
      labelRssi = new System.Windows.Forms.Label();
      trackBarRssi = new System.Windows.Forms.TrackBar();
      labelRssiValue = new System.Windows.Forms.Label();
      labelMinimum = new System.Windows.Forms.Label();
      labelMaximum = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.trackBarRssi)).BeginInit();
      SuspendLayout();
      //
      // buttonOk
      //
      buttonOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.buttonOk.Location = new System.Drawing.Point(192, 215);
      this.buttonOk.Name = StringTable.FOOLzSYTZ7(3398);
      this.buttonOk.Size = new System.Drawing.Size(75, 23);
      this.buttonOk.TabIndex = 0;
      this.buttonOk.Text = StringTable.FOOLzSYTZ7(3418);
      this.buttonOk.UseVisualStyleBackColor = true;
      this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
      //
      // buttonCancel
      //
      this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.buttonCancel.Location = new System.Drawing.Point(287, 215);
      this.buttonCancel.Name = StringTable.FOOLzSYTZ7(3426);
      this.buttonCancel.Size = new System.Drawing.Size(75, 23);
      this.buttonCancel.TabIndex = 1;
      this.buttonCancel.Text = StringTable.FOOLzSYTZ7(3454);
      this.buttonCancel.UseVisualStyleBackColor = true;
      this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
      //
      // labelRssi
      //
      this.labelRssi.AutoSize = true;
      this.labelRssi.Location = new System.Drawing.Point(24, 63);
      this.labelRssi.Name = StringTable.FOOLzSYTZ7(3462);
      this.labelRssi.Size = new System.Drawing.Size(77, 12);
      this.labelRssi.TabIndex = 2;
      this.labelRssi.Text = StringTable.FOOLzSYTZ7(3478);
      //
      // trackBarRssi
      //
      this.trackBarRssi.Location = new System.Drawing.Point(26, 105);
      this.trackBarRssi.Maximum = -35;
      this.trackBarRssi.Minimum = -100;
      this.trackBarRssi.Name = StringTable.FOOLzSYTZ7(3494);
      this.trackBarRssi.Size = new System.Drawing.Size(285, 45);
      this.trackBarRssi.TabIndex = 3;
      this.trackBarRssi.Value = -80;
      this.trackBarRssi.Scroll += new System.EventHandler(this.trackBarRssi_Scroll);
      //
      // labelRssiValue
      //
      this.labelRssiValue.AutoSize = true;
      this.labelRssiValue.Location = new System.Drawing.Point(317, 108);
      this.labelRssiValue.Name = StringTable.FOOLzSYTZ7(3522);
      this.labelRssiValue.Size = new System.Drawing.Size(41, 12);
      this.labelRssiValue.TabIndex = 4;
      this.labelRssiValue.Text = StringTable.FOOLzSYTZ7(3544);
      //
      // labelMinimum
      //
      this.labelMinimum.AutoSize = true;
      this.labelMinimum.Location = new System.Drawing.Point(12, 153);
      this.labelMinimum.Name = StringTable.FOOLzSYTZ7(3560);
      this.labelMinimum.Size = new System.Drawing.Size(53, 12);
      this.labelMinimum.TabIndex = 5;
      this.labelMinimum.Text = StringTable.FOOLzSYTZ7(3576);
      //
      // labelMaximum
      //
      this.labelMaximum.AutoSize = true;
      this.labelMaximum.Location = new System.Drawing.Point(276, 153);
      this.labelMaximum.Name = StringTable.FOOLzSYTZ7(3588);
      this.labelMaximum.Size = new System.Drawing.Size(53, 12);
      this.labelMaximum.TabIndex = 6;
      this.labelMaximum.Text = StringTable.FOOLzSYTZ7(3604);
      //
      // FormSetting
      //
      this.AcceptButton = this.buttonOk;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new System.Drawing.Size(384, 261);
      Controls.Add(this.labelMaximum);
      Controls.Add(this.labelMinimum);
      Controls.Add(this.labelRssiValue);
      Controls.Add(this.trackBarRssi);
      Controls.Add(this.labelRssi);
      Controls.Add(this.buttonCancel);
      Controls.Add(buttonOk);
      this.Icon = (System.Drawing.Icon)(resources.GetObject(StringTable.FOOLzSYTZ7(3616)));
      this.MaximizeBox = false;
      this.MaximumSize = new System.Drawing.Size(400, 300);
      this.MinimizeBox = false;
      this.MinimumSize = new System.Drawing.Size(400, 300);
      this.Name = StringTable.FOOLzSYTZ7(3640);
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = StringTable.FOOLzSYTZ7(3666);
      this.Shown += new System.EventHandler(this.FormSetting_Shown);
      ((System.ComponentModel.ISupportInitialize)(this.trackBarRssi)).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }
  }
}
