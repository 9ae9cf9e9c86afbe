/*
 * Builds a settings view for a Pylon camera. On construction it stops capture and walks the
 * camera's GenApi node tree from its Root category into a tree of PylonFeature records, each
 * holding a node's name, type and current value. It then hands the top-level records to
 * PylonFeatureItem controls in the feature panel. Categories nest as child lists, and
 * ChangeCollapseByName flips a category's collapsed flag anywhere in that tree. The form can run
 * on its own or be embedded in another control through Attach and Detach, and it is shown through
 * the iSetupForm interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DRAVALIN.Device;
using PylonC.NET;
using ParaNameType = System.String;
namespace DRAVALIN.Device {
    public class PylonSetupForm : Form, DRAVALIN.CommonUtility.iSetupForm {
        UTPylon m_Camera;
        List<PylonFeature> m_Feature;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TextBox textBoxDeviceName;
        private System.Windows.Forms.Panel panelFeature;
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// With a null camera the form keeps only its designer controls, and m_Camera and m_Feature
        /// stay null, so no features are read.
        /// </summary>
        public PylonSetupForm(UTPylon aCamera) {
            this.InitializeComponent();
            if (aCamera == null) return;
            m_Camera=aCamera;
            m_Feature = new List<PylonFeature>();
            
            this.textBoxDeviceName.Text = m_Camera.DeviceList[(int)m_Camera.DeviceIndex].Name;
            // Capture is stopped before the node map is read, and nothing in this form starts it
            // again.
            m_Camera.StopCapture();
            this.GetAllFeature(m_Camera.hDevice);
        }

        #region Public
        /// <summary>
        /// Attach the form to the specified parent.
        /// </summary>
        /// <param name="aParent"></param>
        /// <param name="Style"></param>
        public virtual void Attach(IWin32Window aParent, DockStyle Style) {
            
            if (null != aParent) {
                Control parent = aParent as Control;
                if ((null != parent) && (null != this)) {

                    // A Form must stop being top-level before it can be added to another control's
                    // Controls collection, so TopLevel is cleared before Parent is set.
                    this.TopLevel = false;
                    this.Parent = parent;
                    parent.Controls.Add(this);
                    this.Dock = System.Windows.Forms.DockStyle.Fill;
                    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;

                    this.Show();
                }
            }
        }



        /// <summary>
        /// Detach the form from its parent.
        /// </summary>
        public virtual void Detach() {
            // Undoes Attach in reverse: it removes the form from its parent, then restores it as a
            // sizable top-level window.
            if (null != this && null != this.Parent) {
                this.Parent.Controls.Remove(this);
                this.Parent = null;
                this.TopLevel = true;
                this.Dock = System.Windows.Forms.DockStyle.None;
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            }
        }


        /// <summary>
        /// Creates one PylonFeatureItem per top-level feature, working from last to first, and
        /// attaches each one to panelFeature. Nested categories travel inside their records rather
        /// than being handled here. A null or empty list adds nothing.
        /// </summary>
        public void RefreshFeature(List<PylonFeature> aFeature, int Shift = 0) {
            
            if (aFeature == null) return;
            if (aFeature.Count <= 0) return;
            for (int n = aFeature.Count - 1; n >= 0; n--) {
                PylonFeatureItem Item = new PylonFeatureItem(aFeature[n], 0);
                Item.Attach(panelFeature);
            }
            
        }


        //private wheel focus
        void FeatureItem_MouseEnter(object sender, EventArgs e) {
            
            this.panelFeature.Focus();
        }


        #endregion

        /// <summary>
        /// Disposes and drops any previous feature tree, rebuilds it from the Root category and
        /// displays it. If Root is invalid, unreadable or outside the standard name space, the list
        /// stays empty and RefreshFeature shows nothing.
        /// </summary>
        private void GetAllFeature(PYLON_DEVICE_HANDLE hDev) {
            if (hDev == null) return;
            if (m_Feature != null) {
                foreach (PylonFeature pf in m_Feature) pf.Dispose();
                m_Feature.Clear();
            }

            m_Feature = null;
            if (m_Feature == null)
                m_Feature = new List<PylonFeature>();

            NODEMAP_HANDLE hNodeMap = m_Camera.NodeMap;
            NODE_HANDLE hNode = GenApi.NodeMapGetNode(hNodeMap, "Root");
            uint iCount = GenApi.CategoryGetNumFeatures(hNode);

            if (hNode.IsValid && GenApi.NodeIsReadable(hNode) && GenApi.NodeGetNameSpace(hNode) == EGenApiNameSpace.Standard) {
                GetFeature(hNode, ref m_Feature);
            }

            RefreshFeature(m_Feature, 0);
        }


        /// <summary>
        /// Works depth-first: each available child of aNode becomes a PylonFeature appended to
        /// Feature, and child categories recurse into that record's own Category list. Unavailable
        /// nodes are skipped entirely. Unreadable nodes, and node types other than the four handled
        /// here, are kept with a null Value.
        /// </summary>
        private void GetFeature(NODE_HANDLE aNode, ref List<PylonFeature> Feature) {
            if (null == aNode) return;
            uint Count = GenApi.CategoryGetNumFeatures(aNode);
            for (uint n = 0; n < Count; n++) {
                NODE_HANDLE hChildNode = GenApi.CategoryGetFeatureByIndex(aNode, n);
                if (hChildNode.IsValid && GenApi.NodeIsAvailable(hChildNode)) {

                    PylonFeature pf = new PylonFeature();
                    pf.hNode = hChildNode;
                    pf.Name = GenApi.NodeGetName(hChildNode);
                    pf.DisplayName = GenApi.NodeGetDisplayName(hChildNode);
                    pf.Type = GenApi.NodeGetType(hChildNode);




                    if (pf.Type == EGenApiNodeType.Category) GetFeature(hChildNode, ref pf.Category);
                    else if (pf.Type == EGenApiNodeType.BooleanNode) {
                        if (GenApi.NodeIsReadable(hChildNode)) {
                            pf.Value = GenApi.BooleanGetValue(hChildNode);
                        }
                    }
                    else if (pf.Type == EGenApiNodeType.IntegerNode) {
                        if (GenApi.NodeIsReadable(hChildNode)) {
                            pf.Value = GenApi.IntegerGetValue(hChildNode);
                        }
                    }
                    else if (pf.Type == EGenApiNodeType.FloatNode) {
                        if (GenApi.NodeIsReadable(hChildNode)) {
                            pf.Value = GenApi.FloatGetValue(hChildNode);
                        }
                    }
                    else if (pf.Type == EGenApiNodeType.EnumerationNode) {
                        // The stored value is the position of the entry whose symbolic name
                        // matches the current text, counted over all entries including unavailable
                        // ones. With entries Off, Once, Continuous and a current value of
                        // Continuous, Value becomes 2 as a uint. If no entry matches, Value stays
                        // null.
                        if (GenApi.NodeIsReadable(hChildNode)) {
                            uint iCount = GenApi.EnumerationGetNumEntries(hChildNode);

                            string szCurrent = GenApi.NodeToString(hChildNode);
                            for (uint i = 0; i < iCount; i++) {
                                NODE_HANDLE hEntryNode = GenApi.EnumerationGetEntryByIndex(hChildNode, i);
                                if (GenApi.NodeIsAvailable(hEntryNode)) {
                                    if (szCurrent == GenApi.EnumerationEntryGetSymbolic(hEntryNode)) {
                                        pf.Value = i;
                                    }
                                }
                            }
                        }
                    }

                    Feature.Add(pf);
                }

            }

        }

        /// <summary>
        /// Searches depth-first for a category named sName and toggles its Collapse flag. The first
        /// match wins, and a true result from a nested list also stops the outer loop. Non-category
        /// nodes with that name are ignored, and the result tells whether anything was toggled.
        /// </summary>
        private bool ChangeCollapseByName(List<PylonFeature> aFeature, string sName) {
            bool found = false;
            foreach (PylonFeature pf in aFeature) {
                if (pf.Name == sName && pf.Type == EGenApiNodeType.Category) {

                    pf.Collapse = !pf.Collapse;
                    found=true;
                    break;
                }
                else if (pf.Type == EGenApiNodeType.Category && pf.Category.Count > 0)
                    found = ChangeCollapseByName(pf.Category, sName);
                if (found) break;
            }
            return found;
        }


        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Mono's ShowDialog disables every other open Form, and so the feature items nested in
        /// this form, which are Forms too; they are enabled again once the dialog shows.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            foreach (Form item in Application.OpenForms) {
                if (!item.TopLevel && this.Contains(item)) item.Enabled = true;
            }
            base.OnShown(e);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.textBoxDeviceName = new System.Windows.Forms.TextBox();
            this.panelFeature = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.textBoxDeviceName, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panelFeature, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(5, 6, 5, 6);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 7.099698F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 92.9003F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(584, 762);
            this.tableLayoutPanel1.TabIndex = 1;
            // 
            // textBoxDeviceName
            // 
            this.textBoxDeviceName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxDeviceName.Font = new System.Drawing.Font("Consolas", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxDeviceName.Location = new System.Drawing.Point(5, 6);
            this.textBoxDeviceName.Margin = new System.Windows.Forms.Padding(5, 6, 5, 6);
            this.textBoxDeviceName.Name = "textBoxDeviceName";
            this.textBoxDeviceName.ReadOnly = true;
            this.textBoxDeviceName.Size = new System.Drawing.Size(574, 32);
            this.textBoxDeviceName.TabIndex = 1;
            // 
            // panelFeature
            // 
            this.panelFeature.AutoScroll = true;
            this.panelFeature.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFeature.Location = new System.Drawing.Point(3, 57);
            this.panelFeature.Name = "panelFeature";
            this.panelFeature.Size = new System.Drawing.Size(578, 702);
            this.panelFeature.TabIndex = 2;
            // 
            // PylonSetupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(584, 762);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("Consolas", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(5, 6, 5, 6);
            this.Name = "PylonSetupForm";
            this.Text = "PylonSetupForm";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #region iSetupform display
        /// <summary>
        /// These explicit interface members call the Form's own Hide, Show and ShowDialog, which
        /// cannot be reached through the interface name, so they do not call themselves.
        /// </summary>
        void CommonUtility.iSetupForm.Hide() {
            this.Hide();
        }

        void CommonUtility.iSetupForm.Show(IWin32Window d) {
            this.Show(d);
        }

        DialogResult CommonUtility.iSetupForm.ShowDialog(IWin32Window d) {
            return this.ShowDialog(d);
        }
        #endregion

    }

    public class PylonFeature {

        private EGenApiNodeType m_Type;
        /// <summary>
        /// Setting Type also resets Collapse, so categories start collapsed and other nodes start
        /// expanded. Any Collapse value set before Type is overwritten.
        /// </summary>
        public EGenApiNodeType Type {
            get { return m_Type; }

            set {
                m_Type = value;
                this.Collapse = m_Type == EGenApiNodeType.Category;
            }
        }
        public String Name;
        public string DisplayName;
        public bool Collapse;
        public object Value;
        public NODE_HANDLE hNode;
        /// <summary>
        /// Child features of a category. The constructor creates it empty, and it stays empty for
        /// other node types.
        /// </summary>
        public List<PylonFeature> Category;
        public PylonFeature() {
            Name = "";
            DisplayName = "";
            Collapse = false;
            this.Value = null;
            this.Type= EGenApiNodeType._UndefinedNodeType;
            this.Category = new List<PylonFeature>();
        }


        /// <summary>
        /// Clears the subtree recursively; the node handle itself is left as it is.
        /// </summary>
        public void Dispose() {
            if (this.Category != null) {
                foreach (PylonFeature pf in Category) pf.Dispose();
                Category.Clear();
            }
        }

    }
}
