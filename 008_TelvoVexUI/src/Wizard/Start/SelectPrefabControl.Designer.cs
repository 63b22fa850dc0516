namespace TelvoVex.UI.Wizard.Start
{
    partial class SelectPrefabControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("All Categories");
            this.buttonSearch = new System.Windows.Forms.Button();
            this.categoryTree = new System.Windows.Forms.TreeView();
            this.searchTextBox = new System.Windows.Forms.TextBox();
            this.clear = new System.Windows.Forms.Button();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.repoTree = new System.Windows.Forms.TreeView();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonSearch
            // 
            this.buttonSearch.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonSearch.Location = new System.Drawing.Point(229, 1);
            this.buttonSearch.Name = "buttonSearch";
            this.buttonSearch.Size = new System.Drawing.Size(87, 27);
            this.buttonSearch.TabIndex = 26;
            this.buttonSearch.Text = "Search";
            this.buttonSearch.UseVisualStyleBackColor = true;
            this.buttonSearch.Click += new System.EventHandler(this.buttonSearch_Click);
            // 
            // categoryTree
            // 
            this.categoryTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.categoryTree.FullRowSelect = true;
            this.categoryTree.HideSelection = false;
            this.categoryTree.Location = new System.Drawing.Point(0, 0);
            this.categoryTree.Name = "categoryTree";
            treeNode1.Name = "Node0";
            treeNode1.Text = "All Categories";
            this.categoryTree.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode1});
            this.categoryTree.Size = new System.Drawing.Size(221, 356);
            this.categoryTree.TabIndex = 24;
            this.categoryTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.categoryTree_AfterSelect);
            // 
            // searchTextBox
            // 
            this.searchTextBox.AcceptsReturn = true;
            this.searchTextBox.Location = new System.Drawing.Point(0, 3);
            this.searchTextBox.Name = "searchTextBox";
            this.searchTextBox.Size = new System.Drawing.Size(221, 23);
            this.searchTextBox.TabIndex = 25;
            this.searchTextBox.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.searchTextBox_PreviewKeyDown);
            // 
            // clear
            // 
            this.clear.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.clear.Location = new System.Drawing.Point(322, 1);
            this.clear.Name = "clear";
            this.clear.Size = new System.Drawing.Size(87, 27);
            this.clear.TabIndex = 27;
            this.clear.Text = "Clear";
            this.clear.UseVisualStyleBackColor = true;
            this.clear.Click += new System.EventHandler(this.clear_Click);
            // 
            // splitContainer
            // 
            this.splitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer.IsSplitterFixed = true;
            this.splitContainer.Location = new System.Drawing.Point(0, 34);
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.categoryTree);
            this.splitContainer.Panel1MinSize = 221;
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.repoTree);
            this.splitContainer.Size = new System.Drawing.Size(769, 356);
            this.splitContainer.SplitterDistance = 221;
            this.splitContainer.SplitterWidth = 9;
            this.splitContainer.TabIndex = 28;
            // 
            // repoTree
            // 
            this.repoTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.repoTree.Location = new System.Drawing.Point(0, 0);
            this.repoTree.Name = "repoTree";
            this.repoTree.Size = new System.Drawing.Size(539, 356);
            this.repoTree.TabIndex = 24;
            this.repoTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.repoTree_AfterSelect);
            // 
            // SelectPrefabControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.clear);
            this.Controls.Add(this.buttonSearch);
            this.Controls.Add(this.searchTextBox);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Name = "SelectPrefabControl";
            this.Size = new System.Drawing.Size(769, 390);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TreeView categoryTree;
        private System.Windows.Forms.TextBox searchTextBox;
        private System.Windows.Forms.Button buttonSearch;
        private System.Windows.Forms.Button clear;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.TreeView repoTree;
    }
}
