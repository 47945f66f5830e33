/*
 * A WinForms panel that lets the user pick a .py script from the plugins directory plus a list of
 * variables, and stores both as JSON in the plugin action's PluginTag. The constructor builds the
 * controls, fills the script list and Python path, then restores any saved Config from the tag.
 * Every later edit (changing the script, adding or removing variables) goes through SaveConfig,
 * which rebuilds the Config from the controls and reserializes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;


namespace PythonPlugin
{
    public class PythonUI : System.Windows.Forms.UserControl
    {
        private LpAction.PluginAction _plugin;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cbPluginName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListBox lbVarList;
        private Lv.UI.Select select1;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label lbPythonPathTips;
        Config config = new Config();
        public PythonUI(LpAction.PluginAction plugin)
        {
            InitializeComponent();
            // This runs before _plugin is assigned, so when it selects index 0 the resulting
            // SaveConfig call leaves the tag alone because _plugin is still null.
            LoadPythonFilesList();
            _plugin = plugin;

            if (plugin.PluginTag != "")
            {
                // The handler is detached during the restore because setting SelectedItem would
                // otherwise call SaveConfig. That would clear config.VarList and refill it from
                // the still-empty list box, losing the saved variables before the loop below
                // copies them in.
                this.cbPluginName.SelectedIndexChanged -= new System.EventHandler(this.cbPluginName_SelectedIndexChanged);

                config = LitJson.JsonMapper.ToObject<Config>(plugin.PluginTag);
                cbPluginName.SelectedItem = config.FileName;
                lbVarList.Items.Clear();
                foreach (string o in config.VarList)
                {
                    lbVarList.Items.Add(o);
                }

                this.cbPluginName.SelectedIndexChanged += new System.EventHandler(this.cbPluginName_SelectedIndexChanged);
            }
        }

        private void SaveConfig()
        {
            // When nothing is selected, for example when there are no .py files, the file name is
            // saved as an empty string.
            config.FileName = cbPluginName.SelectedItem == null ? "" : cbPluginName.SelectedItem.ToString();
            config.VarList.Clear();
            foreach (var o in lbVarList.Items)
            {
                config.VarList.Add(o.ToString());
            }

            if (_plugin != null)
            {
                _plugin.PluginTag = LitJson.JsonMapper.ToJson(config);
            }
        }

        private void LoadPythonFilesList()
        {
            cbPluginName.Items.Clear();
            foreach (string file in Directory.GetFiles(LpCore.Common.PluginsDir, "*.py"))
            {
                cbPluginName.Items.Add(Path.GetFileNameWithoutExtension(file));
            }

            if (cbPluginName.Items.Count > 0)
            {
                // Keeps the remembered script if it still exists; otherwise it falls back to the
                // first file found.
                if (cbPluginName.Items.Contains(config.FileName))
                {
                    cbPluginName.Text = config.FileName;
                }
                else
                {
                    cbPluginName.SelectedIndex = 0;
                }
            }

            // The detected path goes both to the shared Python.PythonExePath and to the label;
            // both get an empty string when no interpreter is found.
            Python.PythonExePath = lbPythonPathTips.Text = LoadPythonPath();
        }

        private static string LoadPythonPath()
        {
            // PATH entries are kept in order when they contain "python" in any letter case, and
            // the first one holding python.exe wins. For example, "C:\Py\" becomes
            // "C:\Py\python.exe".
            List<string> paths = Environment.GetEnvironmentVariable("Path").Split(';').Where(u => u.ToLower().Contains("python")).ToList();
            foreach (string path in paths)
            {
                string exePath = path.TrimEnd('\\') + "\\python.exe";
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }
            return "";
        }

        private void select1_Click(object sender, EventArgs e)
        {
            // Variables already in the list are skipped, so the list holds no duplicates.
            foreach (var text in LpSdk.UI.ShowSelectVariableFrm.Invoke(true, true, true, true, true))
            {
                if (!lbVarList.Items.Contains(text))
                {
                    lbVarList.Items.Add(text);
                }
            }      
            SaveConfig();
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (lbVarList.SelectedItem != null)
            {
                lbVarList.Items.Remove(lbVarList.SelectedItem);
                SaveConfig();
            }
        }

        private void cbPluginName_SelectedIndexChanged(object sender, EventArgs e)
        {
            SaveConfig();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out the controls and wires the three event handlers, including the
        /// selection handler that the constructor detaches during its restore.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PythonUI));
            this.label1 = new System.Windows.Forms.Label();
            this.cbPluginName = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.lbVarList = new System.Windows.Forms.ListBox();
            this.select1 = new Lv.UI.Select();
            this.btnRemove = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.lbPythonPathTips = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "Python文件：";
            // 
            // cbPluginName
            // 
            this.cbPluginName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbPluginName.FormattingEnabled = true;
            this.cbPluginName.Location = new System.Drawing.Point(96, 17);
            this.cbPluginName.Name = "cbPluginName";
            this.cbPluginName.Size = new System.Drawing.Size(251, 20);
            this.cbPluginName.TabIndex = 3;
            this.cbPluginName.SelectedIndexChanged += new System.EventHandler(this.cbPluginName_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 49);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 12);
            this.label2.TabIndex = 9;
            this.label2.Text = "传入PHP变量：";
            // 
            // lbVarList
            // 
            this.lbVarList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbVarList.FormattingEnabled = true;
            this.lbVarList.ItemHeight = 12;
            this.lbVarList.Location = new System.Drawing.Point(96, 49);
            this.lbVarList.Name = "lbVarList";
            this.lbVarList.Size = new System.Drawing.Size(251, 86);
            this.lbVarList.TabIndex = 10;
            // 
            // select1
            // 
            this.select1.BackColor = System.Drawing.SystemColors.Window;
            this.select1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("select1.BackgroundImage")));
            this.select1.Location = new System.Drawing.Point(353, 50);
            this.select1.Name = "select1";
            this.select1.Size = new System.Drawing.Size(10, 11);
            this.select1.TabIndex = 11;
            this.select1.Click += new System.EventHandler(this.select1_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Location = new System.Drawing.Point(354, 111);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(75, 23);
            this.btnRemove.TabIndex = 12;
            this.btnRemove.Text = "移除变量";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(25, 142);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(65, 12);
            this.label3.TabIndex = 13;
            this.label3.Text = "环境路径：";
            // 
            // lbPythonPathTips
            // 
            this.lbPythonPathTips.AutoSize = true;
            this.lbPythonPathTips.Location = new System.Drawing.Point(99, 142);
            this.lbPythonPathTips.Name = "lbPythonPathTips";
            this.lbPythonPathTips.Size = new System.Drawing.Size(0, 12);
            this.lbPythonPathTips.TabIndex = 14;
            // 
            // PythonUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lbPythonPathTips);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.select1);
            this.Controls.Add(this.lbVarList);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cbPluginName);
            this.Controls.Add(this.label1);
            this.Name = "PythonUI";
            this.Size = new System.Drawing.Size(478, 232);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
