// Stand-in for the host program's API (its Providers assembly): not the host's code, only what this plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Providers
{
    public enum AssetType { PatternVector, PatternBitmap, Fill, FrameBitmap, ImageList, Vector, Bitmap, Template, Font, Other }

    public enum AssetSubType { BitmapTiles, VectorTiles, Fountain }

    public enum SearchSource { }

    /// <summary>
    /// A list of search results or folders.
    /// </summary>
    public class SearchList<T> : List<T>
    {
    }

    /// <summary>
    /// A search of a provider: the host sets the keywords and options, runs it, and reads the results.
    /// </summary>
    public interface ISearch
    {
        string Keywords { get; set; }
        bool Recursive { get; set; }
        bool IncludeFolders { get; set; }
        bool IncludeNonBrowsable { get; set; }
        List<AssetType> AssetFilterList { get; set; }
        List<AssetSubType> SubTypeFilterList { get; set; }
        int MaxNumResultsToGet { get; set; }
        SearchList<ISearchResultViewModel> Results { get; }
        double Progress { get; }
        void Start();
        void Wait();
    }

    /// <summary>
    /// A search that may be limited to templates of a type or an industry.
    /// </summary>
    public interface ITemplateSearch
    {
        string TemplateType { get; set; }
        string TemplateIndustry { get; set; }
        SearchSource Sources { get; set; }
    }

    /// <summary>
    /// A search result: a file or a folder.
    /// </summary>
    public interface ISearchResultViewModel
    {
        string Path { get; }
        string Title { get; }
    }

    public class FileSystemItemViewModel : ISearchResultViewModel
    {
        /// <param name="parent">The folder that holds the item; not kept by this stand-in.</param>
        public FileSystemItemViewModel(string path, ISearchFolder parent, string title)
        {
            Path = path;
            Title = title;
        }

        public FileSystemItemViewModel(FileSystemFolder folder)
            : this(folder.Path, null, folder.Title)
        {
        }

        public string Path { get; private set; }
        public string Title { get; private set; }
    }
}

namespace Providers.Helpers
{
    /// <summary>
    /// A search that runs OnSearch on a background worker.
    /// </summary>
    public abstract class ThreadedSearch : ISearch
    {
        BackgroundWorker m_Worker = new BackgroundWorker();
        ManualResetEvent m_Done = new ManualResetEvent(false);
        Exception m_Error;
        string m_Keywords;

        protected ThreadedSearch()
        {
            m_Worker.DoWork += OnSearch;
            m_Worker.RunWorkerCompleted += (sender, e) => { m_Error = e.Error; m_Done.Set(); };
        }

        public abstract void OnSearch(object sender, DoWorkEventArgs e);

        /// <summary>
        /// The keywords as the user typed them. Setting them sets Tokens (a quoted phrase stays one
        /// token) and RegularExp, which matches the folder names that the keywords match.
        /// </summary>
        public string Keywords
        {
            get
            {
                return m_Keywords;
            }
            set
            {
                m_Keywords = value;
                Tokens = Regex.Matches(value, "\"[^\"]*\"|\\S+").Select(match => match.Value).ToList();
                RegularExp = new Regex(string.Join("|", Tokens.Select(token => token == "*.*" ? ".*" :
                    Regex.Escape(token.Trim('"')).Replace("\\*", ".*"))), RegexOptions.IgnoreCase);
            }
        }

        public List<string> Tokens { get; private set; }
        public Regex RegularExp { get; private set; }
        public bool Recursive { get; set; }
        public bool IncludeFolders { get; set; }
        public bool IncludeNonBrowsable { get; set; }
        public List<AssetType> AssetFilterList { get; set; } = Enum.GetValues<AssetType>().ToList();
        public List<AssetSubType> SubTypeFilterList { get; set; } = new List<AssetSubType>();
        public int MaxNumResultsToGet { get; set; } = int.MaxValue;
        public SearchList<ISearchResultViewModel> Results { get; } = new SearchList<ISearchResultViewModel>();
        public double Progress { get; set; }
        public bool CancellationPending { get { return m_Worker.CancellationPending; } }

        public void Start()
        {
            m_Done.Reset();
            m_Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Waits for the search to end; throws what the search threw.
        /// </summary>
        public void Wait()
        {
            m_Done.WaitOne();
            if (m_Error != null)
                throw new InvalidOperationException("The search failed.", m_Error);
        }
    }
}
