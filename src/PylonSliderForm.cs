namespace DRAVALIN.Device
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    
    using PylonC.NET;
    /// <summary>
    /// Hosts the slider, text box and range labels for one integer node, and keeps them in step
    /// with the camera through a node callback.
    /// </summary>
    public class PylonSliderForm : Form
    {
        private System.Windows.Forms.TextBox textBoxCurrentValue;
        private System.Windows.Forms.TrackBar trackBarValue;
        private System.Windows.Forms.Label labelMax;
        private System.Windows.Forms.Label labelMin;
 

        /// <summary>
        /// Reset runs before base.Dispose so the node callback is deregistered while the form and
        /// its controls still exist.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) Reset();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.textBoxCurrentValue = new System.Windows.Forms.TextBox();
            this.trackBarValue = new System.Windows.Forms.TrackBar();
            this.labelMax = new System.Windows.Forms.Label();
            this.labelMin = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarValue)).BeginInit();
            this.SuspendLayout();
            // 
            // textBoxCurrentValue
            // 
            this.textBoxCurrentValue.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxCurrentValue.Location = new System.Drawing.Point(6, 3);
            this.textBoxCurrentValue.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.textBoxCurrentValue.Name = "textBoxCurrentValue";
            this.textBoxCurrentValue.Size = new System.Drawing.Size(48, 23);
            this.textBoxCurrentValue.TabIndex = 0;
            this.textBoxCurrentValue.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxCurrentValue_KeyPress);
            // 
            // trackBarValue
            // 
            this.trackBarValue.AutoSize = false;
            this.trackBarValue.Location = new System.Drawing.Point(93, 1);
            this.trackBarValue.Name = "trackBarValue";
            this.trackBarValue.Size = new System.Drawing.Size(135, 30);
            this.trackBarValue.TabIndex = 1;
            this.trackBarValue.Scroll += new System.EventHandler(this.trackBarValue_Scroll);
            // 
            // labelMax
            // 
            this.labelMax.AutoSize = true;
            this.labelMax.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMax.Location = new System.Drawing.Point(232, 9);
            this.labelMax.Name = "labelMax";
            this.labelMax.Size = new System.Drawing.Size(28, 15);
            this.labelMax.TabIndex = 2;
            this.labelMax.Text = "Max";
            // 
            // labelMin
            // 
            this.labelMin.AutoSize = true;
            this.labelMin.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelMin.Location = new System.Drawing.Point(61, 9);
            this.labelMin.Name = "labelMin";
            this.labelMin.Size = new System.Drawing.Size(28, 15);
            this.labelMin.TabIndex = 3;
            this.labelMin.Text = "Min";
            // 
            // PylonSliderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(269, 35);
            this.Controls.Add(this.labelMin);
            this.Controls.Add(this.labelMax);
            this.Controls.Add(this.trackBarValue);
            this.Controls.Add(this.textBoxCurrentValue);
            this.Font = new System.Drawing.Font("Consolas", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "PylonSliderForm";
            this.Text = "PylonSliderForm";
            ((System.ComponentModel.ISupportInitialize)(this.trackBarValue)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion



        private System.ComponentModel.IContainer components = null;
        private string m_Name = "";
        public string NodeName
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        private PylonFeature m_Feature = null;
        private NODE_HANDLE m_hNode = new NODE_HANDLE();
        private NODE_CALLBACK_HANDLE m_hCallbackHandle = new NODE_CALLBACK_HANDLE();
        private NodeCallbackHandler m_nodeCallbackHandler = new NodeCallbackHandler();

        /// <summary>
        /// The callback is registered only for a valid node handle. UpdateValues runs even when the
        /// handle is invalid, and then leaves every control disabled.
        /// </summary>
        public PylonSliderForm(PylonFeature aFeature)
        {
            InitializeComponent();
            //store the handle of the node
            m_Feature = aFeature;
            m_hNode = aFeature.hNode;
            m_Name = aFeature.DisplayName;
            if (m_hNode.IsValid)
            {
                //Register an event handler for callbacks. This enables
                // for instance detecting the loss of the USB connection.
                m_nodeCallbackHandler.CallbackEvent += new NodeCallbackHandler.NodeCallback(NodeCallbackEventHandler);
                m_hCallbackHandle = GenApi.NodeRegisterCallback(m_hNode, m_nodeCallbackHandler);
            }
            UpdateValues();
        }
        public void Attach(IWin32Window aParent)
        {
            if (null != aParent)
            {
                Control parent = aParent as Control;
                if ((null != parent) && (null != this))
                {
                    // TopLevel must be cleared before the form can be added to another control's
                    // Controls collection; WinForms rejects a top-level control there.
                    TopLevel = false;
                    Parent = parent;
                    parent.Controls.Add(this);
                    this.Dock = DockStyle.Fill;
                    FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                    Show();
                }
            }

        }
        /// <summary>
        /// Detach is the reverse of Attach, so the form can be shown again as a standalone window.
        /// </summary>
        public void Detach()
        {
            if (null != this && null != this.Parent)
            {
                Parent.Controls.Remove(this);
                this.Parent = null;
                TopLevel = true;
                this.Dock = DockStyle.None;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            }
        }
        /// <summary>
        /// The node callback can arrive on a non-GUI thread. The call is re-posted to the UI thread
        /// with BeginInvoke, and only there are the controls touched.
        /// </summary>
        private void NodeCallbackEventHandler(NODE_HANDLE handle)
        {
            //Check if method is called from a non-GUI thread.
            if (this.InvokeRequired)
            {
                NodeCallbackHandler.NodeCallback d = new NodeCallbackHandler.NodeCallback(NodeCallbackEventHandler);
                this.BeginInvoke(d, new object[] { handle });
            }
            else
            {
                // The handler is shared per node, so it refreshes only when the changed node is
                // the one this slider shows.
                if (handle.Equals(m_hNode))
                {
                    UpdateValues();
                }
            }
        }

        /// <summary>
        /// Deregisters the callback if one is registered, then invalidates both handles and
        /// disables the controls. Calling it a second time is harmless because the handles are
        /// already invalid.
        /// </summary>
        private void Reset()
        {
            if (m_hNode.IsValid && m_hCallbackHandle.IsValid)
            {
                //Deregister callback. There is no danger in case the callback is already deregistered.
                try
                {
                    GenApi.NodeDeregisterCallback(m_hNode, m_hCallbackHandle);
                }
                catch
                {
                }
            }

            m_hNode.SetInvalid();
            m_hCallbackHandle.SetInvalid();
            trackBarValue.Enabled = false;
            labelMin.Enabled = false;
            labelMax.Enabled = false;
            textBoxCurrentValue.Enabled = false;
        }

        /// <summary>
        /// Any failure below falls through to Reset. This includes an int overflow from the checked
        /// casts, for a node whose range does not fit in 32 bits, and exceptions while the camera
        /// is disconnected.
        /// </summary>
        private void UpdateValues()
        {
            try
            {
                if (m_hNode.IsValid)
                {
                    //Check type of the node
                    if (GenApi.NodeGetType(m_hNode) == EGenApiNodeType.IntegerNode)
                    {
                        // Get current settings
                        bool isWritable = GenApi.NodeIsWritable(m_hNode);
                        int minimum = checked((int)GenApi.IntegerGetMin(m_hNode));
                        int maximum = checked((int)GenApi.IntegerGetMax(m_hNode));
                        int current = checked((int)GenApi.IntegerGetValue(m_hNode));
                        int smallChange = checked((int)GenApi.IntegerGetInc(m_hNode));

                        // Update user interface elements
                        trackBarValue.Minimum = minimum;
                        // Range is set before Value so the current value is already inside
                        // Minimum..Maximum when it is assigned.
                        trackBarValue.Maximum = maximum;
                        trackBarValue.Value = current;
                        trackBarValue.SmallChange = smallChange;
                        // Remember: With a small number of ticks there is no impact on performance.
                        //           With a high number of ticks there is a noticeable impact on performance on some systems.
                        //           Use your own judgement with regards to performance and usability here.
                        trackBarValue.TickFrequency = (maximum - minimum + 5) / 10;

                        labelMin.Text = "" + minimum;
                        labelMax.Text = "" + maximum;
                        textBoxCurrentValue.Text = "" + current;

                        trackBarValue.Enabled = isWritable;
                        labelMin.Enabled = isWritable;
                        labelMax.Enabled = isWritable;
                        textBoxCurrentValue.Enabled = isWritable;
                        return;
                    }
                }
            }
            catch
            {
                // silently swallow..
                // May throw GenICam exceptions when the camera has been disconnected etc
            }
            // We fall here if the node is invalid or not an integer node
            // Therefore we just disable the user interface elements
            Reset();
        }

        private void trackBarValue_Scroll(object sender, System.EventArgs e)
        {
            if (m_hNode.IsValid)
            {
                try
                {
                    if (GenApi.NodeIsWritable(m_hNode))
                    {
                        // Historical problem:
                        // Some object implementing this interface does not properly adjust the size of the thumb from tick to tick.
                        // This appears to be overcome by not using the thumb's actual value but calculating the proper value manually
                        // using the trackBar's own minimum, maximum and value properties.
                        int newValue = trackBarValue.Value - ((trackBarValue.Value - trackBarValue.Minimum) % trackBarValue.SmallChange);
                        GenApi.IntegerSetValue(m_hNode, newValue);
                    }
                }
                catch
                {
                    // silently swallow..
                    // May throw GenICam exceptions e.g when the camera has been disconnected.
                }
            }
        }

        /// <summary>
        /// The value is written only on Enter. Text that is not an integer throws in
        /// Convert.ToInt32, the exception is swallowed, and nothing is written.
        /// </summary>
        private void textBoxCurrentValue_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                // The user has pressed the enter button within the textbox.
                // Check whether the contents of the textbox are a valid integer value.
                if (m_hNode.IsValid)
                {
                    try
                    {
                        if (GenApi.NodeIsWritable(m_hNode))
                        {
                            int newValue = System.Convert.ToInt32(textBoxCurrentValue.Text);
                            // Clamped to the slider range, which holds the node's Minimum and
                            // Maximum, then snapped down to SmallChange as the Scroll handler does.
                            if (newValue < trackBarValue.Minimum)
                                newValue = trackBarValue.Minimum;
                            else if (newValue > trackBarValue.Maximum)
                                newValue = trackBarValue.Maximum;
                            newValue -= (newValue - trackBarValue.Minimum) % trackBarValue.SmallChange;
                            // The slider is moved before the camera write, so it shows the entered
                            // value even if the write then fails.
                            trackBarValue.Value = newValue;
                            GenApi.IntegerSetValue(m_hNode, newValue);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
