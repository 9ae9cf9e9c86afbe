/*
 * Builds one row of a camera feature tree as a borderless form embedded in its parent, with a
 * label on the left and, on the right, an editor chosen by the GenApi node type. Category nodes
 * instead create a child PylonFeatureItem for each member and attach it into the category panel,
 * so the constructor recurses through the whole tree. Each editor stores its PylonFeature in Tag,
 * and shared event handlers read it back to write the new value to the node, logging failures as
 * warnings. Clicking the label toggles the row height between collapsed and expanded.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PylonC.NET;
using DRAVALIN.Diagnostics;

namespace DRAVALIN.Device
{
    public class PylonFeatureItem : Form 
    {
        /// <summary>
        /// Height in pixels of a collapsed row; an expanded category adds this much per direct
        /// child.
        /// </summary>
        private const int SINGLEITEMHEIGHT = 40;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Panel panelCategory;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Only meaningful for category nodes; Collapse flips it on each call.
        /// </summary>
        private bool m_IsExpanded = false;

        private PylonFeature m_Feature;

        /// <summary>
        /// Shift is the indentation depth in spaces written before the label; each nested category
        /// level passes it one higher.
        /// </summary>
        public PylonFeatureItem(PylonFeature aFeature, int Shift = 0)
        {
            InitializeComponent();
            labelName.MouseEnter += new System.EventHandler(this.FeatureControl_MouseEnter);
            // to manipulate this node
            m_Feature = aFeature;
            // Categories start as expanded so that the Collapse call at the end of the constructor
            // flips them to collapsed, leaving every new row at SINGLEITEMHEIGHT.
            m_IsExpanded = m_Feature.Type == EGenApiNodeType.Category;

            CreateUI(Shift);
            Collapse();
        }

        public void Clear()
        {
            // The controls are copied to an array first because disposing a control removes it
            // from its parent's Controls collection, which would change the collection during
            // enumeration.
            foreach (Control control in splitContainer1.Panel2.Controls.Cast<Control>().ToArray())
            {
                control.Dispose();
            }
            splitContainer1.Panel2.Controls.Clear();

            foreach (Control control in panelCategory.Controls.Cast<Control>().ToArray())
            {
                control.Dispose();
            }
            panelCategory.Controls.Clear();
        }
        /// <summary>
        /// Embeds this form as a child control docked to the top of aParent; TopLevel must be set
        /// false first, since WinForms does not allow adding a top-level form to another control. A
        /// parent that is not a Control is ignored.
        /// </summary>
        public void Attach(IWin32Window aParent)
        {
            if (null != aParent)
                {
                    Control parent = aParent as Control;
                    if ((null != parent) && (null != this))
                    {
                        TopLevel = false;
                        Parent = parent;
                        parent.Controls.Add(this);
                        this.Dock = DockStyle.Top;
                        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                        Show();
                    }
                }
                
        }
        /// <summary>
        /// Undoes Attach, returning the form to a free-standing sizable window.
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
        public void Collapse()
        {
            this.SuspendLayout();
            if (m_Feature.Type == EGenApiNodeType.Category)
            {
                m_IsExpanded = !m_IsExpanded;
                // Expanding adds one row height per direct child to the current height, so a
                // collapsed category with three children grows from 40 to 160.
                if (m_IsExpanded) this.Height += SINGLEITEMHEIGHT * m_Feature.Category.Count;
                else this.Height = SINGLEITEMHEIGHT;
            }
            else
                this.Height = SINGLEITEMHEIGHT;
            this.ResumeLayout();
        }

        private void CreateUI(int Shift = 0)
        {
            if (m_Feature!=null)
            {
                if (m_Feature.Type == EGenApiNodeType.Category)
                {
                    // With Shift 2, Collapse false and the name Gain, the label reads "
                    // [-].Gain"; non-category rows use "[ ]" instead.
                    labelName.Text = string.Format("{0}[{1}].{2}", new string(' ', Shift),
                       (m_Feature.Collapse ? "+" : "-"),
                        m_Feature.DisplayName);
                    this.splitContainer1.BackColor = Color.Cyan;
                }
                else
                {
                    labelName.Text = string.Format("{0}[ ].{1}", new string(' ', Shift),
                        m_Feature.DisplayName);
                    this.labelName.BackColor = Color.YellowGreen;
                }

                switch (m_Feature.Type)
                {
                    case EGenApiNodeType.BooleanNode:
                        CreateFeatureCheckBox(m_Feature);
                        break;
                    case EGenApiNodeType.Category:
                        Shift++;
                        // Children are created last to first because each docks to the top of
                        // panelCategory, and the most recently added top-docked control is placed
                        // above the others, so the rows end up in list order.
                        for (int index=m_Feature.Category.Count-1;index>=0;index--)
                        {
                            PylonFeatureItem item = new PylonFeatureItem(m_Feature.Category[index], Shift);
                            item.MouseEnter += new System.EventHandler(this.FeatureControl_MouseEnter);
                            item.Attach(this.panelCategory);
                        }
                        break;
                    case EGenApiNodeType.CommandNode:
                        CreateFeatureButton(m_Feature);
                        break;
                    case EGenApiNodeType.EnumerationNode: // Enumeration values can be entered using a combo box
                        CreateFeatureComboBox(m_Feature);
                        break;
                    case EGenApiNodeType.FloatNode:
                        CreateFeatureFloatTextBox(m_Feature);
                        break;
                    case EGenApiNodeType.IntegerNode:
                        // Integer nodes get a slider form that fills Panel2 and keeps itself in
                        // sync through its own node callback.
                        PylonSliderForm slider = new PylonSliderForm(m_Feature);
                        slider.Attach(this.splitContainer1.Panel2);
                        break;
                    default:
                        break;
               
                }
            }
        }
          /// <summary>
          /// The button's Tag carries the feature so the shared click handler can find the node to
          /// execute.
          /// </summary>
          private void CreateFeatureButton(PylonFeature aFeature)
        {
            Button button = new Button();
            button.Name = "button" + aFeature.DisplayName;
            button.Text = "Execute";
            button.Tag = aFeature;
            button.Click += new System.EventHandler(this.FeatureButton_Click);
            button.MouseEnter += new System.EventHandler(this.FeatureControl_MouseEnter);
            button.Parent = splitContainer1.Panel2;
            splitContainer1.Panel2.Controls.Add(button);
            button.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Executes the command only when the node is writable; exceptions are logged as warnings
        /// rather than rethrown, and a missing feature or node is logged with the button name.
        /// </summary>
        private void FeatureButton_Click(object sender, EventArgs e)
        {
            if (sender is Button)
            {
                Button button = sender as Button;
                PylonFeature feature = button.Tag as PylonFeature;
                if (feature != null && feature.hNode != null)
                {
                    try
                    {
                        // Check if the command is ready to execute
                        if (GenApi.NodeIsWritable(feature.hNode))
                            GenApi.CommandExecute(feature.hNode);
                    }
                    catch (Exception ex)
                    {
                        UtLogHandler.Instance().HandleWarning(new UtException(ex.GetBaseException().ToString()));
                    }
                }
                else
                {                    
                    UtLogHandler.Instance().HandleWarning(new UtException("Feature node is null - Name:"+button.Name));
                }
            }
        }

        private void CreateFeatureFloatTextBox(PylonFeature aFeature)
        {
            TextBox textbox = new TextBox();
            textbox.Name = "textbox"+aFeature.DisplayName;
            // Text is filled before the TextChanged handler is attached, so showing the initial
            // value writes nothing back; a value of 2.5 appears as 2.50.
            textbox.Text = System.Convert.ToDouble(aFeature.Value).ToString("0.00");
            textbox.Tag = aFeature;
            textbox.TextChanged += new EventHandler(this.FeatureText_TextChanged);

            textbox.Parent= splitContainer1.Panel2;
            splitContainer1.Panel2.Controls.Add(textbox);
            textbox.Dock =DockStyle.Fill;
        }

        /// <summary>
        /// Runs on every edit: the text is parsed as a double, clamped to the node's range and
        /// written. With a range of 0 to 100, typing 150 writes 100; text that does not parse, such
        /// as an empty box, throws and is logged as a warning.
        /// </summary>
        private void FeatureText_TextChanged(object sender, EventArgs e)
        {
            if (sender is TextBox)
            {
                TextBox textbox = sender as TextBox;
                PylonFeature feature = textbox.Tag as PylonFeature;
                if (feature != null && feature.hNode != null)
                {
                    try
                    {
                        if (GenApi.NodeIsWritable(feature.hNode))
                        {
                            double minimum = GenApi.FloatGetMin(feature.hNode);
                            double maximum = GenApi.FloatGetMax(feature.hNode);

                            double current = System.Convert.ToDouble(textbox.Text);

                            if (current < minimum)
                                current = minimum;
                            else if (current > maximum)
                                current = maximum;

                            GenApi.FloatSetValue(feature.hNode, current);
                        }
                    }
                    catch (Exception ex)
                    {
                        UtLogHandler.Instance().HandleWarning(new UtException(ex.GetBaseException().ToString()));
                    }
                }
                else
                {
                    UtLogHandler.Instance().HandleWarning(new UtException("Feature node is null - Name:" + textbox.Name));
                }
            }
        }

        private void CreateFeatureCheckBox(PylonFeature aFeature)
        {
            CheckBox checkbox  = new CheckBox();
            checkbox.Name = "checkbox" + aFeature.DisplayName;
            // Checked is set before the CheckedChanged handler is attached, so the initial state
            // is not written back to the node.
            checkbox.Checked = System.Convert.ToBoolean(aFeature.Value);
            checkbox.Tag = aFeature;
            checkbox.CheckedChanged += new EventHandler(this.FeatureCheck_CheckedChanged);
            checkbox.MouseEnter += new System.EventHandler(this.FeatureControl_MouseEnter);
            checkbox.Parent = splitContainer1.Panel2;
            splitContainer1.Panel2.Controls.Add(checkbox);
            checkbox.Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Writes the check state to the boolean node when it is writable; failures are logged, not
        /// rethrown.
        /// </summary>
        private void FeatureCheck_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is CheckBox)
            {
                CheckBox checkbox = sender as CheckBox;
                PylonFeature feature = checkbox.Tag as PylonFeature;
                if (feature != null && feature.hNode != null)
                {
                    try
                    {
                        if (GenApi.NodeIsWritable(feature.hNode))
                        {
                            GenApi.BooleanSetValue(feature.hNode, checkbox.Checked);
                        }
                    }
                    catch (Exception ex)
                    {
                        UtLogHandler.Instance().HandleWarning(new UtException(ex.GetBaseException().ToString()));
                    }
                }
                else
                {
                    UtLogHandler.Instance().HandleWarning(new UtException("Feature node is null - Name:" + checkbox.Name));
                }
            }
        }

        /// <summary>
        /// Lists the display names of the available enumeration entries and preselects the one
        /// whose symbolic name matches the node's current value. It reads m_Feature rather than the
        /// argument; CreateUI passes m_Feature, so both refer to the same feature.
        /// </summary>
        private void CreateFeatureComboBox(PylonFeature aFeature)
        {
            ComboBox combobox = new ComboBox();
            combobox.Name = "combobox" + m_Feature.DisplayName;
            combobox.Tag = m_Feature;
            combobox.DropDownStyle = ComboBoxStyle.DropDownList;
            combobox.Font = new Font("Consolas", 12.0f);
            combobox.Items.Clear();
            if (m_Feature.hNode.IsValid)
            {
                uint entries = GenApi.EnumerationGetNumEntries(m_Feature.hNode);
                String current = GenApi.NodeToString(m_Feature.hNode);
                for (uint i = 0; i < entries; ++i)
                {
                    NODE_HANDLE handle = GenApi.EnumerationGetEntryByIndex(m_Feature.hNode, i);
                    if (GenApi.NodeIsAvailable(handle))
                    {
                        combobox.Items.Add(GenApi.NodeGetDisplayName(handle));
                        if (current == GenApi.EnumerationEntryGetSymbolic(handle))
                        {
                            // SelectedIndex is set before the SelectedIndexChanged handler is
                            // attached below, so preselection does not write back to the node.
                            combobox.SelectedIndex = combobox.Items.Count - 1;
                        }
                    }
                }
            }

            combobox.SelectedIndexChanged += new EventHandler(this.FeatureCombo_SelectedIndexChanged);
            combobox.MouseEnter += new System.EventHandler(this.FeatureControl_MouseEnter);
            // MouseLeave is wired to the same handler, so leaving the list also moves focus to the
            // parent.
            combobox.MouseLeave += new System.EventHandler(this.FeatureControl_MouseEnter);
            combobox.Parent=splitContainer1.Panel2;
            splitContainer1.Panel2.Controls.Add(combobox);
            combobox.Dock =DockStyle.Fill;
        }

        /// <summary>
        /// The combo box holds only display names, so the handler scans the enumeration entries
        /// again to find the available one with the selected display name and writes its symbolic
        /// value, skipping the write when the node already has it. Nothing is written when no item
        /// is selected (index -1) or the node is read-only.
        /// </summary>
        private void FeatureCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is ComboBox)
            {
                ComboBox combobox = sender as ComboBox;
                PylonFeature feature = combobox.Tag as PylonFeature;
                if (feature != null && feature.hNode != null)
                {
                    try
                    {
                        if (GenApi.NodeIsWritable(feature.hNode)&&combobox.SelectedIndex >= 0)
                        {
                            String selectedName = combobox.Items[combobox.SelectedIndex].ToString();
                            uint entries = GenApi.EnumerationGetNumEntries(feature.hNode);

                            for (uint i = 0; i < entries; i++)
                            {
                                NODE_HANDLE handle = GenApi.EnumerationGetEntryByIndex(feature.hNode, i);
                                if (GenApi.NodeIsAvailable(handle))
                                {
                                    if (GenApi.NodeGetDisplayName(handle) == selectedName)
                                    {
                                        String entryValue = GenApi.EnumerationEntryGetSymbolic(handle);

                                        if (GenApi.NodeToString(feature.hNode) != entryValue)
                                        {
                                            GenApi.NodeFromString(feature.hNode, entryValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        UtLogHandler.Instance().HandleWarning(new UtException(ex.GetBaseException().ToString()));
                    }
                }
                else
                {
                    UtLogHandler.Instance().HandleWarning(new UtException("Feature node is null - Name:" + combobox.Name));
                }
            }
        }

        private void labelName_Click(object sender, System.EventArgs e)
        {
            Collapse();
        }

        /// <summary>
        /// Moves focus to the containing control when the pointer enters this row or one of its
        /// editors.
        /// </summary>
        private void FeatureControl_MouseEnter(object sender, System.EventArgs e)
        {
            this.Parent.Focus();
        }

        /// <summary>
        /// Clear disposes the editors and child rows created at runtime; a child slider's Dispose
        /// runs its Reset, which deregisters its node callback.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) Clear();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out a two-row table: a fixed 35-pixel top row holds the split container, with the
        /// name label in the left panel and the editor added later to Panel2, and a filling bottom
        /// row holds panelCategory for child rows.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.labelName = new System.Windows.Forms.Label();
            this.panelCategory = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.splitContainer1, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.panelCategory, 0, 1);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 2;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 35F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(544, 80);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(2, 2);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(1);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.labelName);
            this.splitContainer1.Size = new System.Drawing.Size(540, 33);
            this.splitContainer1.SplitterDistance = 240;
            this.splitContainer1.SplitterWidth = 2;
            this.splitContainer1.TabIndex = 0;
            // 
            // labelName
            // 
            this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelName.Location = new System.Drawing.Point(0, 0);
            this.labelName.Margin = new System.Windows.Forms.Padding(0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(240, 33);
            this.labelName.TabIndex = 0;
            this.labelName.Text = "FeatureNode";
            this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.labelName.Click += new System.EventHandler(this.labelName_Click);
            // 
            // panelCategory
            // 
            this.panelCategory.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelCategory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelCategory.Location = new System.Drawing.Point(4, 40);
            this.panelCategory.Name = "panelCategory";
            this.panelCategory.Size = new System.Drawing.Size(536, 36);
            this.panelCategory.TabIndex = 1;
            // 
            // PylonFeatureItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(544, 80);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "PylonFeatureItem";
            this.Text = "PylonFeatureItem";
            this.tableLayoutPanel1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
