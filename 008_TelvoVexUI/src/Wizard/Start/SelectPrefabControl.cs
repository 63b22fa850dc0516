/*
 * Lets the user pick a hub repository, or one of its releases, from a tree that is fed either by a
 * category browser or by a flat list, with a free-text search on top. Initialize must run first.
 * It stores the credential, resets the cache and trees, and then either loads the category tree
 * when _creds.IsBraretroNet is true or loads all repos otherwise. Every hub call runs on a pool
 * thread through BeginInvoke while a modal FormProgressMini is shown, and EndInvoke then returns
 * the result or rethrows the call's exception. _GetDataForRepos turns repos into
 * SelectPrefabControlData entries, and the tree nodes carry each entry in Tag so that SelectedRepo
 * and SelectedVersion can read it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Braretro.Cmd;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.Common.Container;

using LogManager = Braretro.Common.Logging.LogManager;

namespace TelvoVex.UI.Wizard.Start
{
    public partial class SelectPrefabControl : UserControl
    {
        /// <summary>
        /// Set by Initialize and read by every later hub call, so Initialize must run before any
        /// tree or button event fires.
        /// </summary>
        private StudioCredential _creds;
        /// <summary>
        /// Raised from repoTree_AfterSelect on any selection in the repo tree, whether a repo node
        /// or a release node.
        /// </summary>
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Holds repo lists keyed by category SearchId. It is written only after a successful load
        /// in categoryTree_AfterSelect, so reselecting a category skips the hub, and Initialize
        /// empties it.
        /// </summary>
        private Dictionary<string, List<SelectPrefabControlData>> _categoryCache = new Dictionary<string, List<SelectPrefabControlData>>();

        #region Properties

        /// <summary>
        /// Repo entries and release entries both carry their Repo, so this is non-null for either
        /// kind of node. It is null when nothing is selected or when the node's Tag is not a
        /// SelectPrefabControlData.
        /// </summary>
        public Repo SelectedRepo
        {
            get
            {
                if (this.repoTree.SelectedNode == null)
                {
                    return null;
                }

                var nodeData = this.repoTree.SelectedNode.Tag as SelectPrefabControlData;
                if (nodeData == null)
                {
                    return null;
                }

                return nodeData.Repo;
            }
        }

        /// <summary>
        /// Only release nodes have a Version, so a selected repo node yields null here even though
        /// SelectedRepo is set.
        /// </summary>
        public string SelectedVersion
        {
            get
            {
                if (this.repoTree.SelectedNode == null)
                {
                    return null;
                }

                var nodeData = this.repoTree.SelectedNode.Tag as SelectPrefabControlData;
                if (nodeData == null)
                {
                    return null;
                }

                return nodeData.Version;
            }
        }

        #endregion

        #region Initialize

        public SelectPrefabControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns false when loading is cancelled or fails (after logging and showing the error),
        /// and true otherwise. Calling it again resets the search text, the cache and the repo tree
        /// before reloading.
        /// </summary>
        public bool Initialize(StudioCredential creds)
        {
            _creds = creds;
            searchTextBox.Text = string.Empty;
            _categoryCache.Clear();
            repoTree.Nodes.Clear();
            try
            {
                if (_creds.IsBraretroNet)
                {
                    _ShowCategories(true);
                    IEnumerable<Category> cats = null;
                    // The lambda assigns the captured cats local on the pool thread, and that
                    // local is read only after EndInvoke has returned.
                    Action catsDelegate = () => cats = ContainerUtil.GetHubCategories(_creds);
                    var catsResult = catsDelegate.BeginInvoke(null, null);

                    var progress = new Progress(true);
                    progress.CurrentAction = "Loading categories...";
                    using (FormProgressMini frmProgress = new FormProgressMini(progress, false, false, false))
                    {
                        frmProgress.AsyncResult = catsResult;
                        frmProgress.ShowDialog(this);
                    }

                    // EndInvoke rethrows any exception from GetHubCategories, which then falls to
                    // the catch blocks below.
                    catsDelegate.EndInvoke(catsResult);

                    // A fresh root without a Tag replaces the designer's placeholder node.
                    var allNode = new TreeNode("All Categories");
                    this._LoadCategories(allNode, cats);
                    this.categoryTree.Nodes.Clear();
                    this.categoryTree.Nodes.Add(allNode);
                    allNode.Expand();
                    // Selecting the root raises AfterSelect, which only clears the repo tree
                    // because the root has no Tag.
                    this.categoryTree.SelectedNode = allNode;
                }
                else
                {
                    _ShowCategories(false);
                    _LoadAllRepos();
                }
            }
            catch (UserCancelledException)
            {
                // A UserCancelledException raised anywhere in the try ends loading without the
                // error message below.
                return false;
            }
            catch (Exception ex)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading import selection control: {0}", ex);
                System.Windows.Forms.MessageBox.Show(this.ParentForm, "An error occurred while attempting to load repos from the hub: " + ex.Message, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collapsing Panel1 hides the category tree and gives the repo tree the whole split
        /// container.
        /// </summary>
        private void _ShowCategories(bool show)
        {
            this.splitContainer.Panel1Collapsed = !show;
        }

        /// <summary>
        /// Replaces the repo tree with every hub repo, sorted by SelectPrefabControlData.Comparer,
        /// and the list is empty when no credential is set. EndInvoke passes exceptions from the
        /// hub call on to the caller, which is Initialize's catch blocks when called from
        /// Initialize.
        /// </summary>
        private void _LoadAllRepos()
        {
            this.repoTree.Nodes.Clear();
            var progress = new Progress(true);
            progress.CurrentAction = "Loading repositories...";
            using (FormProgressMini frmProgress = new FormProgressMini(progress, false, false, false))
            {
                Func<List<SelectPrefabControlData>> getCategoryDelegate = () =>
                {
                    var repoData = new List<SelectPrefabControlData>();
                    
                    if (_creds != null)
                    {
                        repoData.AddRange(this._GetDataForRepos(ContainerUtil.BrowseHubRepos(_creds, string.Empty, 1, -1, _creds.IsBraretroNet)));
                    }

                    repoData.Sort(new SelectPrefabControlData.Comparer());
                    return repoData;
                };
                var result = getCategoryDelegate.BeginInvoke(null, null);

                frmProgress.AsyncResult = result;
                frmProgress.ShowDialog(this);

                // Tree nodes are built here, on the UI thread after the dialog returns, and not
                // inside the pool-thread lambda.
                getCategoryDelegate.EndInvoke(result).ForEach(d => this.repoTree.Nodes.Add(d.GetTreeNode()));
            }
        }

        /// <summary>
        /// Adds a child node for each category worth showing and returns whether node ended up with
        /// any children. A category with subcategories is kept only if the recursion kept at least
        /// one of them. A leaf is kept only if it has a SearchId and a credential is set. Example:
        /// a parent whose two children both lack a SearchId gets no children, returns false and is
        /// dropped as well.
        /// </summary>
        private bool _LoadCategories(TreeNode node, IEnumerable<Category> cats)
        {
            foreach (var cat in cats)
            {
                TreeNode catNode = new TreeNode(cat.Title);
                bool add = false;
                if (cat.Categories.Any())
                {
                    add = this._LoadCategories(catNode, cat.Categories);
                }
                else if (cat.SearchId != null && _creds != null)
                {
                    add = true;
                }

                if (add)
                {
                    // categoryTree_AfterSelect casts the Category in Tag back to find its
                    // SearchId.
                    catNode.Tag = cat;
                    node.Nodes.Add(catNode);
                }
            }
            return node.Nodes.Count > 0;
        }
        #endregion

        #region Tree Events

        /// <summary>
        /// Always clears the repo tree first, so the root (no Tag) and parent categories (no
        /// SearchId) leave it empty.
        /// </summary>
        private void categoryTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            this.repoTree.Nodes.Clear();
            if (e.Node.Tag == null)
            {
                return;
            }

            var cat = (Category)e.Node.Tag;
            if (string.IsNullOrEmpty(cat.SearchId))
            {
                return;
            }

            // Only uncached categories reach the hub; on a cache hit the stored list is reused as
            // it is.
            if (!this._categoryCache.ContainsKey(cat.SearchId))
            {
                var progress = new Progress(true);
                progress.CurrentAction = "Loading category...";
                using (FormProgressMini frmProgress = new FormProgressMini(progress, false, false, false))
                {
                    Func<List<SelectPrefabControlData>> getCategoryDelegate = () =>
                    {
                        var repoData = new List<SelectPrefabControlData>();
                        if (_creds != null)
                        {
                            repoData.AddRange(this._GetDataForRepos(ContainerUtil.BrowseHubCategory(_creds, cat.SearchId, 1, -1)));
                        }
                        repoData.Sort(new SelectPrefabControlData.Comparer());
                        return repoData;
                    };
                    var result = getCategoryDelegate.BeginInvoke(null, null);

                    frmProgress.AsyncResult = result;
                    frmProgress.ShowDialog(this);

                    List<SelectPrefabControlData> delegateResult;
                    // Cancellation or failure returns before the cache write, which leaves the
                    // repo tree empty and lets the next selection of this category try again.
                    try
                    {
                        delegateResult = getCategoryDelegate.EndInvoke(result);
                    }
                    catch (UserCancelledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while loading category: {0}", ex);
                        System.Windows.Forms.MessageBox.Show(this.ParentForm, "An error occurred while attempting to load repos from the hub: " + ex.Message, CommonSettings.ProductNameFlavored, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    this._categoryCache[cat.SearchId] = delegateResult;
                }
            }

            // Fresh nodes are built from the cached entries on every selection, and the search box
            // is emptied.
            this._categoryCache[cat.SearchId].ForEach(d => this.repoTree.Nodes.Add(d.GetTreeNode()));
            this.repoTree.CollapseAll();
            this.searchTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Wraps each repo in a repo entry with one child entry per release, in input order. When a
        /// display name repeats, every entry sharing it switches to the unique form from
        /// GetUniqueDisplayName. Example: repos a/x and b/y are both named Tool. The first is added
        /// as Tool, and when the second arrives it becomes Tool (b/y) while the first is renamed
        /// Tool (a/x).
        /// </summary>
        private List<SelectPrefabControlData> _GetDataForRepos(IEnumerable<Repo> repos)
        {
            Dictionary<string, List<SelectPrefabControlData>> repoNames = new Dictionary<string, List<SelectPrefabControlData>>();
            List<SelectPrefabControlData> repoData = new List<SelectPrefabControlData>();
            foreach (var repo in repos)
            {
                var name = repo.DisplayName;

                List<SelectPrefabControlData> nameData;
                if (repoNames.TryGetValue(name, out nameData))
                {
                    name = SelectPrefabControlData.GetUniqueDisplayName(repo);
                    nameData.ForEach(s => s.DisplayName = SelectPrefabControlData.GetUniqueDisplayName(s.Repo));
                    // After renaming, the bucket holds only the new entry. A third Tool would
                    // rename that entry again to the same string, and the earlier entries are
                    // already unique.
                    nameData.Clear();
                }
                else
                {
                    nameData = new List<SelectPrefabControlData>();
                    repoNames[name] = nameData;
                }

                var selData = SelectPrefabControlData.CreateRepo(repo, name);
                nameData.Add(selData);
                repoData.Add(selData);

                // When Releases is null or empty, the repo gets no child nodes, so it can be
                // chosen only as a repo with SelectedVersion null.
                if (repo.Releases != null && repo.Releases.Any())
                {
                    foreach (var version in repo.Releases)
                    {
                        selData.Children.Add(SelectPrefabControlData.CreateVersion(repo, version));
                    }
                }
            }

            return repoData;
        }

        private void repoTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, new EventArgs());
            }
        }

        #endregion

        #region Search

        /// <summary>
        /// Hides the categories and replaces the repo tree with search results, leaving the tree
        /// empty when the text is empty. Results appear in the order _GetDataForRepos returns them.
        /// </summary>
        private void buttonSearch_Click(object sender, EventArgs e)
        {
            this._ShowCategories(false);
            this.repoTree.Nodes.Clear();
            if (!string.IsNullOrEmpty(this.searchTextBox.Text))
            {
                var progress = new Progress(true);
                progress.CurrentAction = "Searching...";
                using (FormProgressMini frmProgress = new FormProgressMini(progress, false, false, false))
                {
                    // The search runs on a pool thread, so the text is read here on the UI thread.
                    string searchText = this.searchTextBox.Text;
                    Func<List<SelectPrefabControlData>> searchDelegate = () =>
                    {
                        return this._GetDataForRepos(ContainerUtil.SearchHubRepos(_creds, searchText, _creds.IsBraretroNet));
                    };
                    var result = searchDelegate.BeginInvoke(null, null);

                    frmProgress.AsyncResult = result;
                    frmProgress.ShowDialog(this);

                    searchDelegate.EndInvoke(result).ForEach(d => this.repoTree.Nodes.Add(d.GetTreeNode()));
                }
            }
            this.repoTree.CollapseAll();
        }

        /// <summary>
        /// Pressing Enter in the box runs the same path as clicking Search.
        /// </summary>
        private void searchTextBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                this.buttonSearch.PerformClick();
            }
        }

        /// <summary>
        /// Restores the browse view after a search by either reloading the flat repo list or
        /// showing the category pane again and refreshing its selection.
        /// </summary>
        private void clear_Click(object sender, EventArgs e)
        {
            this.repoTree.Nodes.Clear();
            if (_creds.IsBraretroNet)
            {
                this._ShowCategories(true);
                var selected = this.categoryTree.SelectedNode;
                // Selecting the root and then the previous node forces AfterSelect to fire again,
                // because TreeView raises it only when the selection changes, and the category is
                // then redrawn from the cache. If the previous node was the root itself, neither
                // assignment changes anything and the repo tree stays empty.
                this.categoryTree.SelectedNode = this.categoryTree.Nodes[0];
                this.categoryTree.SelectedNode = selected;
            }
            else
            {
                this._LoadAllRepos();
            }
        }
        #endregion

    }

    /// <summary>
    /// One row of the repo tree: either a repo entry with a null Version or a release entry whose
    /// display text is its version.
    /// </summary>
    public class SelectPrefabControlData
    {
        public Repo Repo { get; private set; }
        /// <summary>
        /// Settable so that _GetDataForRepos can rename entries after a duplicate display name
        /// turns up.
        /// </summary>
        public string DisplayName { get; set; }
        public string Version { get; private set; }
        public List<SelectPrefabControlData> Children { get; private set; }

        private SelectPrefabControlData(Repo repo, string displayName, string version)
        {
            this.Repo = repo;
            this.Version = version;
            this.DisplayName = displayName;
            this.Children = new List<SelectPrefabControlData>();
        }

        public static SelectPrefabControlData CreateRepo(Repo repo, string displayName)
        {
            return new SelectPrefabControlData(repo, displayName, null);
        }

        public static SelectPrefabControlData CreateVersion(Repo repo, string version)
        {
            // Release entries show the version string itself as their text.
            return new SelectPrefabControlData(repo, version, version);
        }

        /// <summary>
        /// Builds the node and, recursively, one child for each Children entry. Each node's Tag is
        /// its entry, which SelectedRepo and SelectedVersion cast back.
        /// </summary>
        public TreeNode GetTreeNode()
        {

            TreeNode node = new TreeNode(this.DisplayName);
            node.Tag = this;
            foreach (var child in this.Children)
            {
                node.Nodes.Add(child.GetTreeNode());
            }

            return node;
        }

        /// <summary>
        /// Example: DisplayName Tool, Owner a and Name x give "Tool (a/x)".
        /// </summary>
        public static string GetUniqueDisplayName(Repo r)
        {
            return string.Format("{0} ({1}/{2})", r.DisplayName, r.Owner, r.Name);
        }

        /// <summary>
        /// A repo entry formats as its name followed by a trailing space, because its Version is
        /// null.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1}", this.DisplayName, this.Version);
        }

        public class Comparer : IComparer<SelectPrefabControlData>
        {
            /// <summary>
            /// Orders nulls first, then DisplayName ascending, then version descending. Versions
            /// are parsed with System.Version, retrying with ".0" appended so that "2" parses as
            /// 2.0. Example: 1.10 compares greater than 1.2, and the negation below puts 1.10
            /// first.
            /// </summary>
            public int Compare(SelectPrefabControlData x, SelectPrefabControlData y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }
                if (x == null && y != null)
                {
                    return -1;
                }
                if (x != null && y == null)
                {
                    return 1;
                }

                var res = x.DisplayName.CompareTo(y.DisplayName);
                if (res != 0)
                {
                    return res;
                }

                Version xVersion = null, yVersion = null;
                if (!System.Version.TryParse(x.Version, out xVersion))
                {
                    System.Version.TryParse(x.Version + ".0", out xVersion);
                }

                if (!System.Version.TryParse(y.Version, out yVersion))
                {
                    System.Version.TryParse(y.Version + ".0", out yVersion);
                }

                // A null Version, as on repo entries, fails both parses. When neither side parses,
                // string.Compare of the raw texts is used and is also negated below.
                if (xVersion == null && yVersion == null)
                {
                    res = string.Compare(x.Version, y.Version);
                }
                else if (xVersion == null && yVersion != null)
                {
                    // An unparsable version is placed before a parsable one, and these early
                    // returns skip the negation below.
                    return -1;
                }
                else if (xVersion != null && yVersion == null)
                {
                    return 1;
                }
                else
                {
                    res = xVersion.CompareTo(yVersion);
                }

                if (res != 0)
                {
                    // Negating the result makes versions sort newest first.
                    return -res;
                }

                return res;
            }
        }
    }
}
