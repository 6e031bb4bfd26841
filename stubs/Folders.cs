// Stand-in for the host program's API (its Providers assembly): not the host's code, only what this plug-in calls.

namespace Providers
{
    /// <summary>
    /// A folder of a provider, as the host's folder tree shows it.
    /// </summary>
    public interface ISearchFolder
    {
        string Title { get; }
        string Path { get; }
        object Icon { get; }
        bool HasChildren { get; }
        bool AreChildrenLoaded { get; }
        SearchList<ISearchFolder> Subfolders { get; }
        ISearchFolder FindSubfolder(string pathToFind);
    }

    public interface ISearchFolderManipulator
    {
    }

    public interface ISearchResultItem
    {
    }

    /// <summary>
    /// A folder on disk whose subfolders are those that a search gives it.
    /// </summary>
    public class FileSystemFolder : ISearchFolder
    {
        SearchList<ISearchFolder> m_Subfolders = new SearchList<ISearchFolder>();

        public FileSystemFolder(string path)
        {
            Path = path;
        }

        public string Title { get { return System.IO.Path.GetFileName(Path); } }
        public string Path { get; private set; }
        public object Icon { get { return null; } }
        public bool HasChildren { get { return !AreChildrenLoaded || m_Subfolders.Count > 0; } }
        public bool AreChildrenLoaded { get; private set; }
        public SearchList<ISearchFolder> Subfolders { get { return m_Subfolders; } }

        public ISearchFolder FindSubfolder(string pathToFind)
        {
            string path = System.IO.Path.Combine(Path, pathToFind);
            return m_Subfolders.Find(folder => string.Compare(folder.Path, path, true) == 0);
        }

        public void SetSubfolders(SearchList<ISearchFolder> subfolders)
        {
            m_Subfolders = subfolders;
            AreChildrenLoaded = true;
        }
    }
}
