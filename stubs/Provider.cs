// Stand-in for the host program's API (its Providers assembly): not the host's code, only what this plug-in calls.
using System;
using System.ComponentModel;
using System.Data.Common;
using System.IO;

namespace Providers
{
    /// <summary>
    /// A source of content that the host browses and searches.
    /// </summary>
    public interface IProvider
    {
        bool IsAvailable { get; }
        string Title { get; }
        bool IsRegisterable { get; }
        ISearchFolder GetFolder(string path);
    }

    /// <summary>
    /// Base of the providers that the host loads.
    /// </summary>
    public abstract class BaseProvider : IProvider, INotifyPropertyChanged
    {
        /// <summary>
        /// What the host has done before it loads any provider: WPF registers the "pack" URI scheme,
        /// the host's app.config the ADO.NET provider "System.Data.SQLite".
        /// </summary>
        static BaseProvider()
        {
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            DbProviderFactories.RegisterFactory("System.Data.SQLite", "System.Data.SQLite.SQLiteFactory, System.Data.SQLite");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract bool InitializeRootPath(string path);
        public abstract string Title { get; }
        public abstract Guid Guid { get; }
        public abstract bool IsDefaultChecked { get; }
        public abstract bool IsAlwaysVisible { get; set; }
        public abstract Uri Icon { get; }
        public abstract Uri Logo { get; }
        public abstract string LandingPageShortText { get; }
        public abstract string LandingPageLongText { get; }
        public abstract string LandingPageUnavailableTooltip { get; }
        public abstract string TermsOfUse { get; }
        public abstract bool SupportsChildFolders { get; }
        public abstract ISearchFolder RootFolder { get; protected set; }
        public abstract object Badge(int badgeIndex);
        public abstract bool IsAvailable { get; set; }
        public abstract ISearch NewSearch(ISearchFolder searchScope);
        public abstract ISearchFolder GetFolder(string path);

        /// <summary>
        /// The title that the landing page texts name: the provider's title.
        /// </summary>
        public string LandingPageTitle
        {
            get
            {
                return Title;
            }
        }

        /// <summary>
        /// The host's UI language, set by the host.
        /// </summary>
        public string Language { get; set; } = "en";

        /// <summary>
        /// Set by the host when the content may be registered.
        /// </summary>
        public bool IsRegisterable { get; set; }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A provider that knows meta data of the files it holds.
    /// </summary>
    public interface ITemplateProvider
    {
        CachedMetaData GetCachedMetaData(string filePath);
    }

    /// <summary>
    /// What a provider knows of a file.
    /// </summary>
    public class CachedMetaData
    {
        public CachedMetaData(string filePath, long size)
        {
            FilePath = filePath;
            Size = size;
        }

        public string FilePath { get; private set; }
        public long Size { get; private set; }
    }

    /// <summary>
    /// The providers that the host has loaded.
    /// </summary>
    public class SearchProviders
    {
        public static SearchProviders Instance { get; } = new SearchProviders();

        /// <summary>
        /// The host's provider of local files.
        /// </summary>
        public ITemplateProvider LocalSearchProvider { get; } = new LocalSearchProvider();
    }

    /// <summary>
    /// The host's provider of local files: it knows what the file system says of a file.
    /// </summary>
    class LocalSearchProvider : ITemplateProvider
    {
        public CachedMetaData GetCachedMetaData(string filePath)
        {
            return File.Exists(filePath) ? new CachedMetaData(filePath, new FileInfo(filePath).Length) : null;
        }
    }
}
