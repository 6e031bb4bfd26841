using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;

using Cyrofen.Utilities;
using Providers;

namespace SearchOnline
{
    /// <summary>
    /// Provider of the networked content.
    /// </summary>
    public class NetworkProvider : BaseProvider, ITemplateProvider
    {
        Uri m_OnlineBadge = null;
        bool? m_IsAvailable = null;
        List<string> m_TemplateTypes = null;
        List<string> m_TemplateIndustries = null;
        Dictionary<string, SearchList<ISearchResultViewModel>> m_CategoryDictionary = null;
        bool m_bReadMetaData = false;

        /// <summary>
        /// Construct a NetworkProvider.
        /// </summary>
        public NetworkProvider()
        {
            Database = new NetworkContentDatabase();
            CategoryCacheProgress = 0;

            // if the content directory is defined in the media keys, then
            // use that otherwise use the title of this provider
            string path = (string)MediaKeys.KeyMap["Cyrofen Content"];
            // Without the media key, the localised provider title is used as the content path.
            if (path != null) {
                InitializeRootPath(path);
            }
            else {
                InitializeRootPath(Title);
            }
        }

        /// <summary>
        /// Initialize the root path.
        /// </summary>
        /// <param name="path">The directory path of the content location.</param>
        /// <returns>True if the root path was set or already set; false if path is invalid.</returns>
        public override bool InitializeRootPath(string path)
        {
            // An empty path or the "[NETWORKINSTALLDIR]" value is treated as unset. An existing
            // root folder is kept; the unloaded placeholder is created only when there is none.
            if (string.IsNullOrEmpty(path) || path == "[NETWORKINSTALLDIR]") {
                if (RootFolder == null) {
                    RootFolder = new UnloadedRootNetworkFolder();
                }
                return false;
            }

            // The comparison ignores case, so the same directory in different casing does not
            // reopen the database.
            if (string.Compare(Database.ContentRoot, path, true) == 0)
                return true;            // same content root directory; nothing to do!

            // first close the database - this will be reopened on demand
            Database.DatabaseLocation = null;

            // The location is cleared before the root is changed, so the database is reopened
            // against the new root.
            Database.ContentRoot = path;                

            RootFolder = new NetworkRootFolder(this, Database);

            // Availability is read directly here rather than through the background thread. This
            // may block the caller while the database initialises.
            m_IsAvailable = Database.IsAvailable;
            NotifyPropertyChanged("IsAvailable");

            return true;
        }

        /// <summary>
        /// Gets the title of this provider.
        /// </summary>
        public override string Title
        {
            get
            {
                return SearchOnline.Resources.RootFolderName;
            }
        }

        /// <summary>
        /// Gets the unique guid for this provider.
        /// </summary>
        public override Guid Guid
        {
            get
            {
                // The same fixed value is returned on every call.
                return new Guid("964c5adf-6062-4225-ab93-0b883a5543e2");
            }
        }

        /// <summary>
        /// Gets the state of this provider being checked or not.
        /// </summary>
        public override bool IsDefaultChecked
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a flag to indicate that this provider is always visible.
        /// </summary>
        public override bool IsAlwaysVisible
        {
            get
            {
                return true;
            }
            // Sets are discarded, so this provider cannot be hidden this way.
            set
            {
                // ignore all sets on this provider
            }
        }

        /// <summary>
        /// The 16x16 icon location that shows up in the Folders tree view.
        /// </summary>
        public override Uri Icon
        {
            get
            {
                return new Uri("pack://application:,,,/SearchOnline;component/CyrofenIcon.ico", UriKind.Absolute);
            }
        }

        /// <summary>
        /// The 48x48 icon for the home page.
        /// </summary>
        public override Uri Logo
        {
            get
            {
                return new Uri("pack://application:,,,/SearchOnline;component/cyrofen.png", UriKind.Absolute);
            }
        }

        /// <summary>
        /// Short text describing this content for the home screen.
        /// </summary>
        public override string LandingPageShortText
        { 
            get
            {
                return string.Format(Resources.LandingPageShortText, LandingPageTitle);
            }
        }

        /// <summary>
        /// The long description which displays when this provider is selected.
        /// </summary>
        public override string LandingPageLongText
        {
            get
            {
                return string.Format(Resources.CyrofenInstalledLandingPageLongText, LandingPageTitle);
            }
        }

        /// <summary>
        /// Text to explain why the landing page is unavailable.
        /// </summary>
        public override string LandingPageUnavailableTooltip
        {
            get
            {
                return string.Format(Resources.LandingPageUnavailableTooltip, LandingPageTitle);
            }
        }

        /// <summary>
        /// Gets the URL for the Terms of Use web page.
        /// </summary>
        public override string TermsOfUse
        { 
            get
            {
                return "www.cyrofen.com/tos";
            }
        }

        /// <summary>
        /// Specifies if this provider supports child folders or hierarchies.
        /// </summary>
        public override bool SupportsChildFolders
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A NetworkProvider generally only supports one ROOT_FOLDER.
        /// </summary>
        public override ISearchFolder RootFolder
        {
            get;
            protected set;
        }

        /// <summary>
        /// Database of networked content.
        /// </summary>
        public NetworkContentDatabase Database
        {
            get;
            private set;
        }

        /// <summary>
        /// The version of the file format (i.e. database) supported by this installed product.
        /// </summary>
        public double FileFormatVersionSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Returns an image to be used for badging content for this provider.
        /// </summary>
        /// <param name="badgeIndex">The badge index specifies which badge to retrieve.</param>
        /// <returns>An object that can be casted to a Uri that points to the image.</returns>
        public override object Badge(int badgeIndex)
        {
            // The badge index is ignored: every index gets the same lazily created Uri.
            if (m_OnlineBadge == null)
            {
                m_OnlineBadge = new Uri("pack://application:,,,/SearchOnline;component/cyrofen-content-badge.ico", UriKind.Absolute);
            }

            return m_OnlineBadge;
        }

        /// <summary>
        /// Gets if internal data about the content is available and ready to be searched.
        /// If false, the search UI will indicate that the database is unavailable, the provider will be hidden, and calls to the 
        /// provider will result in no data. If this returns false, it's because either the database file didn't exist, was corrupt,
        /// was the wrong schema version, or could not be opened.
        /// </summary>
        public override bool IsAvailable
        {
            // The first read starts a background availability check and reports false at once, so
            // the UI never waits on the database. Later reads return the cached value until the
            // check's result arrives through the setter, which raises IsAvailable so bound views
            // refresh.
            get
            {
                if (m_IsAvailable == null)
                {
                    // Start a thread - it can take a long time to initialize the database.
                    // Doing that in this thread will cause the UI to hang and slow down the app significantly.
                    Thread thread = new Thread(CheckAvailability);
                    thread.IsBackground = true;
                    thread.Start(this);
                    m_IsAvailable = false;
                }

                return m_IsAvailable.Value;
            }
            set
            {
                m_IsAvailable = value;
                NotifyPropertyChanged("IsAvailable");
            }
        }
        /// <summary>
        /// This method will be called by a thread to figure out if the network provider is available.
        /// It's important that this thread *not" be a UI thread because it can take a very long time to initialize the database.
        /// If this function is given the UI thread, it will hang the UI until it returns which takes a very long time.
        /// </summary>
        /// <param name="param">A reference to the current provider instance.</param>
        public static void CheckAvailability(object param)
        {
            // This runs on the background thread started by IsAvailable, so both change
            // notifications are raised off the UI thread. RootFolder is raised too because whether
            // the folder tree can be populated depends on the result.
            NetworkProvider provider = (NetworkProvider)param;
            provider.IsAvailable = provider.Database.IsAvailable;
            provider.NotifyPropertyChanged("RootFolder");
        }

        /// <summary>
        /// Factory to create a new ISearch.
        /// </summary>
        /// <param name="searchScope">The transient root from which the search must search for files. May be null.</param>
        /// <returns>A new instance of an ISearch that may be executed.</returns>
        public override ISearch NewSearch(ISearchFolder searchScope)
        {
            return new NetworkSearch(this, searchScope);
        }

        /// <summary>
        /// Gets a list of template types.
        /// </summary>
        /// <returns></returns>
        public List<string> GetTemplateTypes()
        {
            if (m_TemplateTypes == null)
            {
                // ReadMetaData checks its own flag under the lock, so concurrent first callers
                // load the metadata only once.
                lock (this)
                {
                    ReadMetaData();
                }
            }

            return m_TemplateTypes;
        }

        /// <summary>
        /// Gets a list of template industries.
        /// </summary>
        /// <returns></returns>
        public List<string> GetTemplateIndustries()
        {
            if (m_TemplateIndustries == null)
            {
                lock (this)
                {
                    ReadMetaData();
                }
            }

            return m_TemplateIndustries;
        }

        /// <summary>
        /// Get some meta information about the file which may be cached by the various content providers.
        /// The purpose of this function is to allow a provider to cache meta-data prior to the content being downloaded.
        /// </summary>
        /// <param name="filePath">The file to get meta information for.</param>
        /// <returns>Null, if there is no such information. 1 or more CachedMetaData items, if the file is in the cache.</returns>
        public CachedMetaData GetCachedMetaData(string filePath)
        {
            // Cached meta data is only available when we are available.
            if (!IsAvailable) return null;

            // We do not have cached meta-data, but we can get it from the local content provider.
            var template = (ITemplateProvider)SearchProviders.Instance.LocalSearchProvider;
            return template.GetCachedMetaData(filePath);
        }

        /// <summary>
        /// Dictionary that is a mapping of category names to searchlists of results viewmodels.
        /// The caller might show progress while waiting for template information.
        /// </summary>
        public Dictionary<string, SearchList<ISearchResultViewModel>> CategoryDictionary
        {
            get
            {
                if (m_CategoryDictionary == null)
                {
                    lock (this)
                    {
                        ReadMetaData();
                    }
                }

                return m_CategoryDictionary;
            }
        }

        /// <summary>
        /// Loads the template categories, if it is not already loaded.
        /// This initializes both types and industries.
        /// </summary>
        private void ReadMetaData()
        {
            // The flag is set only after both categories are read, so a second caller that gets
            // the lock after the first finishes returns here. The lists are assigned before
            // reading, so they are non-null while still filling.
            if (m_bReadMetaData)
                return;

            m_TemplateTypes = new List<string>();
            m_TemplateIndustries = new List<string>();
            m_CategoryDictionary = new Dictionary<string, SearchList<ISearchResultViewModel>>();

            ReadMetaData(NetworkContentDatabase.TemplateCategory.Type);
            // Types are read first and report 50, and industries report 100. CategoryDictionary
            // callers may show this progress while waiting.
            CategoryCacheProgress = 50;
            NotifyPropertyChanged("CategoryCacheProgress");
            ReadMetaData(NetworkContentDatabase.TemplateCategory.Industry);
            CategoryCacheProgress = 100;
            NotifyPropertyChanged("CategoryCacheProgress");

            m_bReadMetaData = true;
        }

        /// <summary>
        /// Gets the progress of caching the meta data.
        /// </summary>
        public double CategoryCacheProgress
        {
            get;
            set;
        }

        /// <summary>
        /// Loads the template categories, if it is not already loaded.
        /// </summary>
        private void ReadMetaData(NetworkContentDatabase.TemplateCategory category)
        {
            DbDataReader reader = Database.BeginTemplateCategorySearch(category);

            // get the category information for this item
            string filePath = null, catname = null, title = null;
            while (Database.ReadNext(reader, Language, ref filePath, ref catname, ref title))
            {
                // Rows whose file no longer exists on disk are skipped. Such a file appears in no
                // category, and a category whose files are all gone is never created.
                if (!File.Exists(filePath))
                    continue;             // Its possible we have stale results in database.

                // create a filesystemitemviewmodel from the catedb item values
                FileSystemItemViewModel item = new FileSystemItemViewModel(filePath, null, title);

                SearchList<ISearchResultViewModel> itemList = null;
                // Types and industries share one dictionary, and a name is listed only when first
                // seen. A name already added by the Type pass is not added again to
                // m_TemplateIndustries, and its items are merged into the same list.
                if (!m_CategoryDictionary.TryGetValue(catname, out itemList))
                {
                    itemList = new SearchList<ISearchResultViewModel>();
                    m_CategoryDictionary.Add(catname, itemList);
                    if (category == NetworkContentDatabase.TemplateCategory.Type)
                    {
                        m_TemplateTypes.Add(catname);
                    }
                    else
                    {
                        m_TemplateIndustries.Add(catname);
                    }
                }

                itemList.Add(item);
            }
        }

        /// <summary>
        /// Gets a folder for the given path.
        /// </summary>
        /// <param name="path">The directory path of the folder.</param>
        /// <returns>A file system folder for the path.</returns>
        public override ISearchFolder GetFolder(string path)
        {
            return new FileSystemFolder(path);
        }
    }

    #region NetworkProviderSearch
    /// <summary>
    /// Implementation of ISearch that allows a user of the NetworkProvider class to do full-text,
    /// or browse all searches on the content.
    /// </summary>
    public class NetworkSearch : Providers.Helpers.ThreadedSearch, ITemplateSearch
    {
        NetworkProvider m_Provider;
        ISearchFolder m_SearchScope;

        /// <summary>
        /// Construct a Search with a given provider to work with.
        /// </summary>
        /// <param name="provider">The provider to use to perform this search.</param>
        /// <param name="searchScope">The folder whose contents to perform the search on. May be null.</param>
        public NetworkSearch(NetworkProvider provider, ISearchFolder searchScope)
        {
            m_Provider = provider;
            m_SearchScope = searchScope;
            // Rows flagged non-browsable are dropped unless a caller turns this on.
            IncludeNonBrowsable = false;
        }

        /// <summary>
        /// The DoWork function that actually executes the search.
        /// </summary>
        /// <param name="sender">Thread pool object that is generating the callback.</param>
        /// <param name="e">Event arguments passed by the thread pool.</param>
        public override void OnSearch(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Does the user want to cancel?
            if (CancellationPending)
                return;

            // Cannot search on a null list.
            if (Tokens == null)
                return;

            // Reset all search results.
            Results.Clear();
            Progress = 0;
            // Every search restarts with a batch size of 1, so the growth from a previous search
            // does not delay the first result.
            m_nNumToBuffer = 1;

            // When the database is unavailable, no results are produced, but progress still ends
            // at 100 so the caller sees the search finish.
            if (m_Provider.IsAvailable)
            {
                RegularSearch(Recursive);
            }

            // Report that we are done.
            Progress = 100;
        }

        /// <summary>
        /// Gets or sets a specific template industry name to be used in the search.
        /// </summary>
        public string TemplateIndustry
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a specific template type name to be used in the search.
        /// </summary>
        public string TemplateType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the source(s) to emphasize for the search.
        /// </summary>
        public SearchSource Sources
        {
            get;
            set;
        }

        /// <summary>
        /// The number of results to each time.
        /// We start at one result to make sure its fast, then we buffer as much as we can.
        /// </summary>
        int m_nNumToBuffer = 1;

        /// <summary>
        /// Search for thumbnail bitmaps.
        /// </summary>
        /// <param name="bRecursive">If true, do a recursive search.</param>
        void RegularSearch(bool bRecursive)
        {
            List<ISearchResultViewModel> buffered = new List<ISearchResultViewModel>();
            List<int> addedFileIDs = new List<int>();       // contains fileIDs of all the file results we added.

            // Add the sub-folders on this path (if asked for).
            string path = m_SearchScope != null ? m_SearchScope.Path : null;
            if (IncludeFolders && path != null)
            {
                FindFolders(bRecursive);
                if (CancellationPending)
                    return;
            }

            // Folder results, if any, have been added by this point, and 20 marks the start of the
            // file phase.
            Progress = 20;

            DbDataReader reader = null;
            bool bTemplateSearch = TemplateType != null || TemplateIndustry != null;
            // Query priority is: template filter, then a lone "*.*" browse, then one keyword, then
            // a boolean search over all tokens. A template search ignores both the tokens and the
            // scope folder ID.
            bool bBrowseEverything = (Tokens.Count == 1 && Tokens[0] == "*.*");
            int? nParentFolderID = m_Provider.Database.GetSearchFolderID(path, bRecursive);
            if (bTemplateSearch)
            {
                reader = m_Provider.Database.BeginTemplateSearch(TemplateType, TemplateIndustry);
            }
            else if (bBrowseEverything)
            {
                reader = m_Provider.Database.BeginBrowseByFolder(nParentFolderID);
            }
            else if (Tokens.Count == 1)
            {
                reader = m_Provider.Database.SearchBySingleKeyword(Tokens[0], nParentFolderID);
            }
            else
            {
                reader = m_Provider.Database.BeginBooleanSearch(Tokens, nParentFolderID, TemplateType, TemplateIndustry);
            }

            string filename;
            string name = null;
            int nParentID = 0;
            int nAssetTypeIndex = 0;
            int nAssetSubTypeIndex = 0;
            int nFileID = 0;
            while (m_Provider.Database.ReadNext(reader, ref nFileID, ref name, ref nParentID, ref nAssetTypeIndex, ref nAssetSubTypeIndex))
            {
                // Does the user want to cancel?
                if (CancellationPending)
                    return;

                // if fileID is already in the list, skip.
                if (addedFileIDs.Exists((existingItem) => existingItem == nFileID)) {
                    continue;
                }

                // The ID is recorded before the asset, path and browsable filters, so a file
                // rejected once is never reconsidered on a later row.
                addedFileIDs.Add(nFileID);

                // check assetType
                if (!this.AssetFilterList.Contains(m_Provider.Database.AssetTypes[nAssetTypeIndex]))
                    continue;

                // check assetSubType
                if (SubTypeFilterList != null && 
                    SubTypeFilterList.Count > 0 && 
                    (nAssetSubTypeIndex == -1 || 
                    !SubTypeFilterList.Contains(m_Provider.Database.AssetSubTypes[nAssetSubTypeIndex]))
                    )
                    continue;
                
                // This stays browsable unless GetFullPath clears it to 0.
                int nBrowsable = 1;
                // generate a fully qualified file path
                filename = m_Provider.Database.GetFullPath(name, nParentID, ref nBrowsable);

                // check if this path is under the target dir(in. if the target dir is given). 
                if (path != null &&
                    (!filename.StartsWith(path, StringComparison.OrdinalIgnoreCase) ||
                    !File.Exists(filename))) {
                        continue;
                }

                // check browsable
                if (nBrowsable == 0 && !this.IncludeNonBrowsable)
                { 
                    continue;
                }

                FileSystemItemViewModel item = new FileSystemItemViewModel(filename, null, null);
                buffered.Add(item);

                // Only add items to our result list when we've saved many of them up.
                // This is so we reduce the number of times we fire change events to bind to the UI, so the UI will be snappier.
                // Also, the first batch is always size 1 since we want the first result to display really fast, so the app feels very responsive.
                if (buffered.Count >= m_nNumToBuffer || (Results.Count + buffered.Count) >= MaxNumResultsToGet)
                {
                    // Let the listview be notified that we added to the list.
                    Results.AddRange(buffered);
                    buffered.Clear();

                    // Dynamically adjust the number we extend the listview by.
                    // As you get a lot of results, the search should take longer, so the experience is usually qualitatively different and more data is always acceptible.
                    if (Results.Count > 30)
                    {
                        m_nNumToBuffer += 250;
                    }

                    // Update the progress bar.
                    Progress = Results.Count * 80d / MaxNumResultsToGet + 20;
                    // Cancel in the case where we run out of space - the list view isn't going to hold any more results.
                    if (Results.Count >= MaxNumResultsToGet)
                    {
                        // Buffered was just cleared, so nothing is left over after this break.
                        break;
                    }
                }
            }

            // Collect anything left over in buffered.
            if (buffered.Count > 0)
            {
                Results.AddRange(buffered);
            }
        }

        /// <summary>
        /// Find subfolders of the search scope folder that match this search. Place them in our results.
        /// </summary>
        /// <param name="bRecursive">True if we are looking in subfolders too.</param>
        private void FindFolders(bool bRecursive)
        {
            // Cached subfolders are reused only for a non-recursive "*.*" browse. Recursive or
            // keyword searches always query the database and do not cache what they find.
            bool bBrowseFolders = !bRecursive &&
                Keywords == "*.*";
            
            // Getting the search results for the root can be expensive, the first time its called.
            var searchScopeSubs = bBrowseFolders && m_SearchScope.AreChildrenLoaded ?
                m_SearchScope.Subfolders :
                FindFoldersFromDatabase(bRecursive);

            // The database result is stored on the scope folder so the next plain browse of it
            // skips the query. This happens only when the scope is a FileSystemFolder.
            if (bBrowseFolders && !m_SearchScope.AreChildrenLoaded)
            {
                FileSystemFolder fsFolder = m_SearchScope as FileSystemFolder;
                if (fsFolder != null) {
                    fsFolder.SetSubfolders(searchScopeSubs);
                }
            }

            // Each subfolder must be a FileSystemFolder for this cast to succeed.
            foreach (FileSystemFolder folder in searchScopeSubs)
            {
                Results.Add(new FileSystemItemViewModel(folder));
            }
        }

        /// <summary>
        /// Find subfolders from database which match this search. Return them in a list.
        /// </summary>
        /// <param name="bRecursive">True if we are looking in subfolders too.</param>
        /// <returns>List of folders found by this search in the database.</returns>
        private SearchList<ISearchFolder> FindFoldersFromDatabase(bool bRecursive)
        {
            SearchList<ISearchFolder> results = new SearchList<ISearchFolder>();

            // Find folder names.
            List<string> dirlist = new List<string>();
            m_Provider.Database.FindSubFolders(m_SearchScope.Path, bRecursive, RegularExp, dirlist);
            // Sorted so folders appear in name order, using the default string comparer. A cancel
            // stops the loop and returns the folders gathered so far.
            dirlist.Sort();
            foreach (string dir in dirlist)
            {
                // Does the user want to cancel?
                if (CancellationPending)
                {
                    break;
                }

                // FolderViewModel is just an ISearchResult.Location intermediary, where fsvm would work too.
                FileSystemFolder fsd = m_Provider.GetFolder(dir) as FileSystemFolder;

                // Include it in our return value.
                results.Add(fsd);
            }

            return results;
        }
    }

    #endregion //NetworkProviderSearch
}
