/*
 * Converts an instruction-cycle count into elapsed time at a user-entered crystal frequency, and
 * shows both the time for the current step and a running total. Callers push values in with
 * SetCrystal and SetCycle, then call CalculateTime. CalculateTime reads the text boxes, looks up
 * the chip's instruction cycles from the chip configuration by the debug chip name, and adds the
 * step time to total_time. Convert chooses the display unit. Reset and the two buttons clear the
 * step fields, the total, or both.
 */
namespace UserInterface
{
   using System;
   using System.ComponentModel;
   using System.Drawing;
   using System.Windows.Forms;
   using Configuration;

    public class RunClock : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;

        private DebugConfig debug = new DebugConfig();
        private ChipConfig chip_config = new ChipConfig();

        private System.Windows.Forms.Label label_crystal;
        private System.Windows.Forms.TextBox text_crystal;
        private System.Windows.Forms.Label label_MHz;
        private System.Windows.Forms.Label label_instruction;
        private System.Windows.Forms.Label label_cycles;
        private System.Windows.Forms.Label label_time;
        private System.Windows.Forms.Label label_ms;
        private System.Windows.Forms.TextBox text_cycles;
        private System.Windows.Forms.TextBox text_time;
        private System.Windows.Forms.Label label_sum;
        private System.Windows.Forms.Label label_sum_ms;
        private System.Windows.Forms.TextBox text_time_sum;
        private System.Windows.Forms.Button reset_step;
        private System.Windows.Forms.Button reset_total;
        private System.Windows.Forms.GroupBox groupStep;
        private System.Windows.Forms.GroupBox groupTotal;

        /// <summary>
        /// Running sum in milliseconds. Each successful CalculateTime adds to it, and InitText,
        /// reset_total_Click and Reset set it back to zero.
        /// </summary>
        private double total_time;

        public RunClock()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Custom initialize
            InitText();
            // The crystal is checked when the box loses focus, because CalculateTime parses it
            // later and would otherwise fail only then.
            text_crystal.LostFocus += new EventHandler(CrystalFocusOut);
            label_crystal.Text = Resource.Crystal;
            label_instruction.Text = Resource.Instructions;
            label_time.Text = Resource.Time;
            label_sum.Text = Resource.Time;
            reset_step.Text = Resource.Reset;
            reset_total.Text = Resource.Reset;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
        }

        // Initial text
        private void InitText()
        {
           text_crystal.Text = "2";
           text_cycles.Text  = "0";
           text_time.Text    = "0";
           total_time = 0;
           text_time_sum.Text = "0";
        }

        private void CrystalFocusOut(object sender, System.EventArgs e)
        {
           string data = text_crystal.Text.Trim();
           // A blank crystal is accepted here, and the next CalculateTime then fails and reports it.
           if(data.Length > 0)
           {
              try
              {
                 // The parsed value is discarded; the parse serves only as a check. On failure,
                 // focus goes back to the box so the user can correct it.
                 float value = float.Parse(data);
              }
              catch(System.Exception)
              {
                 MessageBox.Show(Resource.InvalidValue);
                 text_crystal.Focus();
              }
           }
        }

        public void CalculateTime()
        {
           try
           {
              float crystal = float.Parse(text_crystal.Text);
              // The box holds MHz, so the value is scaled to Hz before dividing.
              crystal *= 1000000;

              uint cycle = uint.Parse(text_cycles.Text);

              string[] chipInfo = chip_config.GetChipInfo(debug.ChipName);
              // The fifth field of the chip info is parsed as instruction_cycles. A missing field
              // or a non-numeric one lands in the catch below.
              int instruction_cycles = int.Parse(chipInfo[4]);

              // Gives milliseconds: instruction_cycles × cycles × 1000 / Hz. For example, 12 ×
              // 1000 cycles at 2 MHz is 12,000,000 / 2,000,000 = 6 ms.
              double time = instruction_cycles*1000d * cycle / crystal;
              if(time > 0)
              {
                 string[] formatTime = Convert(time);
                 text_time.Text  = formatTime[0];
                 label_ms.Text = formatTime[1];
              }
              else
              {
                 text_time.Text  = "0";
                 label_ms.Text = "msec";
              }

              // The step time is added even when it is zero, so the total never goes down.
              total_time += time;
              if(total_time > 0)
              {
                 string[] formatTime = Convert(total_time);
                 text_time_sum.Text  = formatTime[0];
                 label_sum_ms.Text = formatTime[1];
              }
              else
              {
                 text_time_sum.Text  = "0";
                 label_sum_ms.Text = "msec";
              }
           }
           catch(System.Exception)
           {
              // Any parse or lookup failure here clears the step time and is reported; the crystal
              // and the running total keep their values.
              text_time.Text  = "0";
              label_ms.Text = "msec";
              MessageBox.Show(Resource.InvalidValue);
           }
        }

        /// <summary>
        /// Takes milliseconds and uses the largest unit whose quotient is strictly greater than 1,
        /// with four decimals. For example, 90000 ms gives 0.025 hours, which fails, then 1.5
        /// minutes, so the result is "1.5000" "mins". Exactly 1000 ms stays "1000.0000" "msec".
        /// </summary>
        private string[] Convert(double time)
        {
           string[] formatTime = new string[2];
           if((time/3600000) > 1)  //hours
           {
              formatTime[0] = (time/3600000).ToString("F04");
              formatTime[1] = "hours";
           }
           else if((time/60000) > 1)     //minutes
           {
              formatTime[0] = (time/60000).ToString("F04");
              formatTime[1] = "mins";
           }
           else if((time/1000) > 1)      //seconds
           {
              formatTime[0] = (time/1000).ToString("F04");
              formatTime[1] = "secs";
           }
           else
           {
              formatTime[0] = (time).ToString("F04");
              formatTime[1] = "msec";
           }

           return formatTime;
        }

        public void SetCrystal(string crystal)
        {
           // The incoming value replaces the crystal only when the box is blank or not marked
           // Modified, so a crystal the user typed is kept.
           if(text_crystal.Text.Trim() == "" || !text_crystal.Modified)
           {
              text_crystal.Text = crystal;
           }
        }

        public void SetCycle(string cycle)
        {
           // This does not recompute the time; CalculateTime must be called afterwards.
           text_cycles.Text  = cycle;
        }

        private void reset_step_Click(object sender, System.EventArgs e)
        {
           // Only the step fields are cleared. The total and the crystal keep their values.
           text_cycles.Text  = "0";
           text_time.Text    = "0";
        }

        private void reset_total_Click(object sender, System.EventArgs e)
        {
           total_time = 0;
           text_time_sum.Text = total_time.ToString();
        }

        public void Reset()
        {
           // Clears both step and total but keeps the crystal, unlike InitText, which also sets it
           // back to 2.
           text_cycles.Text  = "0";
           text_time.Text    = "0";
           total_time = 0;
           text_time_sum.Text = "0";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if(disposing)
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label_crystal = new System.Windows.Forms.Label();
            this.text_crystal = new System.Windows.Forms.TextBox();
            this.label_MHz = new System.Windows.Forms.Label();
            this.label_instruction = new System.Windows.Forms.Label();
            this.label_cycles = new System.Windows.Forms.Label();
            this.label_time = new System.Windows.Forms.Label();
            this.label_ms = new System.Windows.Forms.Label();
            this.text_cycles = new System.Windows.Forms.TextBox();
            this.text_time = new System.Windows.Forms.TextBox();
            this.label_sum = new System.Windows.Forms.Label();
            this.label_sum_ms = new System.Windows.Forms.Label();
            this.text_time_sum = new System.Windows.Forms.TextBox();
            this.reset_step = new System.Windows.Forms.Button();
            this.reset_total = new System.Windows.Forms.Button();
            this.groupStep = new System.Windows.Forms.GroupBox();
            this.groupTotal = new System.Windows.Forms.GroupBox();
            this.groupStep.SuspendLayout();
            this.groupTotal.SuspendLayout();
            this.SuspendLayout();
            // 
            // label_crystal
            // 
            this.label_crystal.AutoSize = true;
            this.label_crystal.Location = new System.Drawing.Point(23, 22);
            this.label_crystal.Name = "label_crystal";
            this.label_crystal.Size = new System.Drawing.Size(53, 12);
            this.label_crystal.TabIndex = 0;
            this.label_crystal.Text = "Crystal:";
            // 
            // text_crystal
            // 
            this.text_crystal.Location = new System.Drawing.Point(110, 17);
            this.text_crystal.Name = "text_crystal";
            this.text_crystal.Size = new System.Drawing.Size(100, 21);
            this.text_crystal.TabIndex = 1;
            // 
            // label_MHz
            // 
            this.label_MHz.AutoSize = true;
            this.label_MHz.Location = new System.Drawing.Point(223, 22);
            this.label_MHz.Name = "label_MHz";
            this.label_MHz.Size = new System.Drawing.Size(23, 12);
            this.label_MHz.TabIndex = 2;
            this.label_MHz.Text = "MHz";
            // 
            // label_instruction
            // 
            this.label_instruction.AutoSize = true;
            this.label_instruction.Location = new System.Drawing.Point(23, 52);
            this.label_instruction.Name = "label_instruction";
            this.label_instruction.Size = new System.Drawing.Size(77, 12);
            this.label_instruction.TabIndex = 3;
            this.label_instruction.Text = "Instruction:";
            // 
            // label_cycles
            // 
            this.label_cycles.AutoSize = true;
            this.label_cycles.Location = new System.Drawing.Point(223, 52);
            this.label_cycles.Name = "label_cycles";
            this.label_cycles.Size = new System.Drawing.Size(41, 12);
            this.label_cycles.TabIndex = 4;
            this.label_cycles.Text = "Cycles";
            // 
            // label_time
            // 
            this.label_time.AutoSize = true;
            this.label_time.Location = new System.Drawing.Point(23, 82);
            this.label_time.Name = "label_time";
            this.label_time.Size = new System.Drawing.Size(35, 12);
            this.label_time.TabIndex = 5;
            this.label_time.Text = "Time:";
            // 
            // label_ms
            // 
            this.label_ms.AutoSize = true;
            this.label_ms.Location = new System.Drawing.Point(223, 82);
            this.label_ms.Name = "label_ms";
            this.label_ms.Size = new System.Drawing.Size(35, 12);
            this.label_ms.TabIndex = 6;
            this.label_ms.Text = "mSecs";
            // 
            // text_cycles
            // 
            this.text_cycles.BackColor = System.Drawing.SystemColors.Window;
            this.text_cycles.Location = new System.Drawing.Point(110, 48);
            this.text_cycles.Name = "text_cycles";
            this.text_cycles.ReadOnly = true;
            this.text_cycles.Size = new System.Drawing.Size(100, 21);
            this.text_cycles.TabIndex = 7;
            // 
            // text_time
            // 
            this.text_time.BackColor = System.Drawing.SystemColors.Window;
            this.text_time.Location = new System.Drawing.Point(110, 79);
            this.text_time.Name = "text_time";
            this.text_time.ReadOnly = true;
            this.text_time.Size = new System.Drawing.Size(100, 21);
            this.text_time.TabIndex = 8;
            // 
            // label_sum
            // 
            this.label_sum.AutoSize = true;
            this.label_sum.Location = new System.Drawing.Point(23, 22);
            this.label_sum.Name = "label_sum";
            this.label_sum.Size = new System.Drawing.Size(35, 12);
            this.label_sum.TabIndex = 9;
            this.label_sum.Text = "Time:";
            // 
            // label_sum_ms
            // 
            this.label_sum_ms.AutoSize = true;
            this.label_sum_ms.Location = new System.Drawing.Point(217, 22);
            this.label_sum_ms.Name = "label_sum_ms";
            this.label_sum_ms.Size = new System.Drawing.Size(35, 12);
            this.label_sum_ms.TabIndex = 10;
            this.label_sum_ms.Text = "mSecs";
            // 
            // text_time_sum
            // 
            this.text_time_sum.BackColor = System.Drawing.SystemColors.Window;
            this.text_time_sum.Location = new System.Drawing.Point(110, 18);
            this.text_time_sum.Name = "text_time_sum";
            this.text_time_sum.ReadOnly = true;
            this.text_time_sum.Size = new System.Drawing.Size(100, 21);
            this.text_time_sum.TabIndex = 11;
            // 
            // reset_step
            // 
            this.reset_step.Location = new System.Drawing.Point(110, 110);
            this.reset_step.Name = "reset_step";
            this.reset_step.Size = new System.Drawing.Size(75, 23);
            this.reset_step.TabIndex = 9;
            this.reset_step.Text = "Reset";
            this.reset_step.UseVisualStyleBackColor = true;
            this.reset_step.Click += new System.EventHandler(this.reset_step_Click);
            // 
            // reset_total
            // 
            this.reset_total.Location = new System.Drawing.Point(110, 50);
            this.reset_total.Name = "reset_total";
            this.reset_total.Size = new System.Drawing.Size(75, 23);
            this.reset_total.TabIndex = 12;
            this.reset_total.Text = "Reset";
            this.reset_total.UseVisualStyleBackColor = true;
            this.reset_total.Click += new System.EventHandler(this.reset_total_Click);
            // 
            // groupStep
            // 
            this.groupStep.Controls.Add(this.reset_step);
            this.groupStep.Controls.Add(this.label_crystal);
            this.groupStep.Controls.Add(this.label_ms);
            this.groupStep.Controls.Add(this.label_instruction);
            this.groupStep.Controls.Add(this.text_time);
            this.groupStep.Controls.Add(this.label_MHz);
            this.groupStep.Controls.Add(this.label_time);
            this.groupStep.Controls.Add(this.label_cycles);
            this.groupStep.Controls.Add(this.text_cycles);
            this.groupStep.Controls.Add(this.text_crystal);
            this.groupStep.Location = new System.Drawing.Point(5, 5);
            this.groupStep.Name = "groupStep";
            this.groupStep.Size = new System.Drawing.Size(275, 140);
            this.groupStep.TabIndex = 14;
            this.groupStep.TabStop = false;
            this.groupStep.Text = "Step";
            // 
            // groupTotal
            // 
            this.groupTotal.Controls.Add(this.reset_total);
            this.groupTotal.Controls.Add(this.label_sum);
            this.groupTotal.Controls.Add(this.label_sum_ms);
            this.groupTotal.Controls.Add(this.text_time_sum);
            this.groupTotal.Location = new System.Drawing.Point(5, 162);
            this.groupTotal.Name = "groupTotal";
            this.groupTotal.Size = new System.Drawing.Size(275, 80);
            this.groupTotal.TabIndex = 15;
            this.groupTotal.TabStop = false;
            this.groupTotal.Text = "Total";
            // 
            // RunClock
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.groupTotal);
            this.Controls.Add(this.groupStep);
            this.Name = "RunClock";
            this.Size = new System.Drawing.Size(285, 245);
            this.groupStep.ResumeLayout(false);
            this.groupStep.PerformLayout();
            this.groupTotal.ResumeLayout(false);
            this.groupTotal.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
