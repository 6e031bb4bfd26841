using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

using Cyrofen.Utilities;
using Providers;
using Xunit;

// MediaKeys and SearchProviders are the host's globals.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SearchOnline.Tests
{
    /// <summary>
    /// What the Network provider does, run as the host runs it, on content folders made from Content.sql.
    /// </summary>
    public class NetworkProviderTests
    {
        // Under the root: Templates, Cars (with Cars/Sports), Hidden (not browsable) and Missing (not on disk).
        const string Rows = @"
            INSERT INTO AssetType (type) VALUES ('vector'), ('bitmap'), ('template');
            INSERT INTO AssetSubType (type) VALUES ('fountain');
            INSERT INTO Folders VALUES (2, 'Templates', 1, 1), (3, 'Cars', 1, 1), (4, 'Sports', 3, 1), (5, 'Hidden', 1, 0), (6, 'Missing', 1, 1);
            INSERT INTO Files VALUES (1, 'red-car.cdr', 3, 1, 0), (2, 'blue-car.jpg', 3, 2, 0), (3, 'racer.cdr', 4, 1, 1),
                                     (4, 'sale.cdt', 2, 3, 0), (5, 'secret-car.cdr', 5, 1, 0);
            INSERT INTO Keywords (keyword) VALUES ('red car'), ('blue car'), ('sports car'), ('sale'), ('car'), ('oscar');
            INSERT INTO KeywordsToFiles VALUES (1, 1), (5, 1), (2, 2), (3, 3), (4, 4), (6, 4), (5, 5);
            INSERT INTO TemplateType VALUES (1, 'flyer');
            INSERT INTO TemplateTypeToFiles VALUES (1, 4);
            INSERT INTO TemplateIndustry VALUES (1, 'retail');
            INSERT INTO TemplateIndustryToFiles VALUES (1, 4);
            INSERT INTO TemplateTitles VALUES (4, 'Summer sale');";

        /// <summary>
        /// Built once, when the class is first used, and read by every test that loads Root; tests
        /// that need another folder make a new one instead.
        /// </summary>
        static readonly string Root = MakeContentFolder(Rows);

        /// <summary>
        /// Makes the folders and files of the content in a new temporary folder, and its Content.DB3
        /// from Content.sql and the rows given, unless they are null.
        /// </summary>
        static string MakeContentFolder(string rows)
        {
            // Format "N" gives 32 hex digits, so each call gets a fresh folder and no test sees
            // another's files.
            string root = Path.Combine(Path.GetTempPath(), "SearchOnline.Tests", Guid.NewGuid().ToString("N"));
            // These are the paths of Files rows 1 to 5 under their folders. No file is written
            // under Missing, so that row has no directory on disk.
            foreach (string file in new[] { "Templates/sale.cdt", "Cars/red-car.cdr", "Cars/blue-car.jpg", "Cars/Sports/racer.cdr", "Hidden/secret-car.cdr" })
            {
                string path = Path.Combine(root, file);
                // CreateDirectory also creates missing parents, so "Cars/Sports" needs no separate
                // step for "Cars".
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing the relative path as the content gives every file a nonzero length,
                // which the cached metadata test compares.
                File.WriteAllText(path, file);
            }

            // Null leaves the folder without Content.DB3. An empty string still creates the schema
            // from Content.sql but inserts no rows.
            if (rows != null)
            {
                using (SQLiteConnection database = new SQLiteConnection("Data Source=" + Path.Combine(root, "Content.DB3")))
                {
                    database.Open();
                    SQLiteCommand command = database.CreateCommand();
                    // The schema text comes before the rows, so the tables exist before the INSERT
                    // statements of the same command run.
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Content.sql")) + rows;
                    command.ExecuteNonQuery();
                }
            }
            return root;
        }

        static NetworkProvider Load(string contentFolder)
        {
            // Setting the key before construction is needed because the tests expect a new
            // provider to take its root from this global key. Each call overwrites the previous
            // value.
            MediaKeys.KeyMap["Cyrofen Content"] = contentFolder;
            return new NetworkProvider();
        }

        /// <summary>
        /// Runs a search as the host does and gives the paths of its results, relative to the content folder.
        /// </summary>
        static List<string> Search(NetworkProvider provider, string keywords, ISearchFolder scope = null, Action<ISearch> options = null)
        {
            // A null scope searches the whole content, as the tests with no scope expect results
            // from every browsable folder.
            ISearch search = provider.NewSearch(scope);
            search.Keywords = keywords;
            // Options are applied after Keywords and before Start, so they are in place when the
            // background search begins.
            options?.Invoke(search);
            search.Start();
            search.Wait();
            Assert.Equal(100, search.Progress);
            // Paths are made relative to the shared Root, so this helper fits only providers
            // loaded on Root.
            return search.Results.Select(result => Path.GetRelativePath(Root, result.Path)).ToList();
        }

        [Fact]
        public void LoadsTheContentFolderOfTheMediaKey()
        {
            NetworkProvider provider = Load(Root);

            Assert.True(provider.IsAvailable);
            Assert.Equal(Root, provider.RootFolder.Path);
        }

        [Fact]
        public void PresentsItselfOnTheHomePage()
        {
            NetworkProvider provider = Load(Root);

            Assert.Equal("Network", provider.Title);
            Assert.Equal("Cannot access Network Content Exchange. Contact your graphics sales representatives.", provider.LandingPageUnavailableTooltip);
            Assert.Equal("pack://application:,,,/SearchOnline;component/cyrofen.png", provider.Logo.ToString());
            Assert.EndsWith("cyrofen-content-badge.ico", provider.Badge(0).ToString());
        }

        [Fact]
        public void BrowsesTheFolderTree_LeavingOutNonBrowsableAndMissingFolders()
        {
            NetworkProvider provider = Load(Root);
            ISearchFolder root = provider.RootFolder;

            Assert.True(root.HasChildren);
            // Hidden (browsable 0) and Missing (no directory) are left out, and Cars comes before
            // Templates even though Templates has the lower id.
            Assert.Equal(new[] { "Cars", "Templates" }, root.Subfolders.Select(folder => Path.GetRelativePath(Root, folder.Path)));
            // Asking for "cars" in lower case still finds Cars, so the lookup ignores case.
            Assert.Equal(Path.Combine(Root, "Cars"), root.FindSubfolder("cars").Path);
            Assert.EndsWith("content_present.ico", root.Icon.ToString());
            // The root icon is expected to follow IsRegisterable once it is set.
            provider.IsRegisterable = true;
            Assert.EndsWith("CyrofenIcon.ico", root.Icon.ToString());
        }

        [Fact]
        public void SearchesByKeyword_TheStartOfAKeywordOrOfAWordInIt_EachFileOnce()
        {
            // Keywords starting "car" or with a word starting "car" reach files 1, 2, 3 and 5.
            // "oscar" on file 4 does not match, file 5 is in Hidden, and file 1, which matches
            // twice, appears once.
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/blue-car.jpg", "Cars/Sports/racer.cdr" }, Search(Load(Root), "car"));
        }

        [Fact]
        public void BrowsesAFolder_ItsSubfoldersThenItsFiles()
        {
            NetworkProvider provider = Load(Root);
            ISearchFolder cars = provider.RootFolder.FindSubfolder("Cars");

            // "*.*" matches everything in the folder, and the Sports subfolder is listed before
            // Cars' own files.
            Assert.Equal(new[] { "Cars/Sports", "Cars/red-car.cdr", "Cars/blue-car.jpg" },
                Search(provider, "*.*", cars, search => search.IncludeFolders = true));
            // Browsing the folder is expected to fill its Subfolders as a side effect.
            Assert.True(cars.AreChildrenLoaded);
            Assert.Equal(Path.Combine(Root, "Cars", "Sports"), cars.Subfolders.Single().Path);
        }

        [Fact]
        public void SearchesTemplatesByTypeOrIndustry()
        {
            NetworkProvider provider = Load(Root);

            // "Flyer" finds the row 'flyer', so type and industry names match regardless of case.
            Assert.Equal(new[] { "Templates/sale.cdt" }, Search(provider, "*.*", null, search => ((ITemplateSearch)search).TemplateType = "Flyer"));
            Assert.Equal(new[] { "Templates/sale.cdt" }, Search(provider, "*.*", null, search => ((ITemplateSearch)search).TemplateIndustry = "Retail"));
        }

        [Fact]
        public void ListsTemplateCategoriesWithTheirFilesAndTitles()
        {
            NetworkProvider provider = Load(Root);

            Assert.Equal(new[] { "flyer" }, provider.GetTemplateTypes());
            Assert.Equal(new[] { "retail" }, provider.GetTemplateIndustries());
            // CategoryDictionary is keyed by the stored type name. Its single entry is file 4,
            // with the title from TemplateTitles.
            ISearchResultViewModel template = provider.CategoryDictionary["flyer"].Single();
            Assert.Equal(Path.Combine(Root, "Templates", "sale.cdt"), template.Path);
            Assert.Equal("Summer sale", template.Title);
            Assert.Equal(100, provider.CategoryCacheProgress);
        }

        [Fact]
        public void HandsCachedMetaDataOnToTheLocalProvider()
        {
            string path = Path.Combine(Root, "Cars", "red-car.cdr");

            // The expected size is what the host's local provider reads from the file system for
            // this path.
            Assert.Equal(new FileInfo(path).Length, Load(Root).GetCachedMetaData(path).Size);
        }

        [Fact]
        public void IsUnavailable_WithoutADatabase_OrAFolderUnderItsRoot_OrAContentFolder()
        {
            // With no Content.DB3 the provider is unavailable, its root has no children, and it
            // returns no metadata, even for a file that exists.
            NetworkProvider noDatabase = Load(MakeContentFolder(null));
            Assert.False(noDatabase.IsAvailable);
            Assert.False(noDatabase.RootFolder.HasChildren);
            Assert.EndsWith("content_not_present.ico", noDatabase.RootFolder.Icon.ToString());
            Assert.Null(noDatabase.GetCachedMetaData(Path.Combine(Root, "Cars", "red-car.cdr")));

            // A database with empty tables has no folder under the root, so the provider is still
            // unavailable.
            Assert.False(Load(MakeContentFolder("")).IsAvailable);

            NetworkProvider unloaded = Load("[NETWORKINSTALLDIR]");
            // A key value that is not a folder leaves the root folder without a path.
            Assert.Null(unloaded.RootFolder.Path);
            Assert.False(unloaded.RootFolder.HasChildren);
        }

        [Fact]
        public void InitializeRootPath_SwitchesToAnotherFolder()
        {
            NetworkProvider provider = Load(MakeContentFolder(null));
            List<string> changed = new List<string>();
            provider.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            Assert.True(provider.InitializeRootPath(Root));
            Assert.True(provider.IsAvailable);
            // Switching from a folder with no database to Root changes IsAvailable from false to
            // true, and that is the only property notification expected.
            Assert.Equal(new[] { "IsAvailable" }, changed);
            // Two subfolders are expected, Cars and Templates, the same as when Root is loaded
            // directly.
            Assert.Equal(2, provider.RootFolder.Subfolders.Count);
        }

        [Fact]
        public void KeywordForms_QuotedExact_FileExtension_And_Or_Not()
        {
            NetworkProvider provider = Load(Root);

            // A quoted word must equal a whole keyword: only 'car' (id 5) matches, giving files 1
            // and 5, and file 5 is hidden.
            Assert.Equal(new[] { "Cars/red-car.cdr" }, Search(provider, "\"car\""));
            // "cdr" matches by file extension: files 1 and 3, with 5 hidden.
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/Sports/racer.cdr" }, Search(provider, "cdr"));
            Assert.Equal(new[] { "Cars/blue-car.jpg" }, Search(provider, "*.jpg"));
            // Both unquoted words must match. blue-car has "car" but not "red".
            Assert.Equal(new[] { "Cars/red-car.cdr" }, Search(provider, "red car"));
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/blue-car.jpg" }, Search(provider, "red OR blue"));
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/Sports/racer.cdr" }, Search(provider, "car NOT blue"));
        }

        [Fact]
        public void SearchOptions_AssetTypes_SubTypes_NonBrowsable_MaxNumResults()
        {
            NetworkProvider provider = Load(Root);

            // Bitmap is AssetType row 2, the type of blue-car.jpg only.
            Assert.Equal(new[] { "Cars/blue-car.jpg" }, Search(provider, "car", null, search => search.AssetFilterList = new List<AssetType> { AssetType.Bitmap }));
            // Only racer.cdr has the subtype column set to 1, which is the fountain row.
            Assert.Equal(new[] { "Cars/Sports/racer.cdr" }, Search(provider, "car", null, search => search.SubTypeFilterList = new List<AssetSubType> { AssetSubType.Fountain }));
            // With non-browsable folders included, secret-car.cdr (keyword 'car') joins the exact
            // match.
            Assert.Equal(new[] { "Cars/red-car.cdr", "Hidden/secret-car.cdr" }, Search(provider, "\"car\"", null, search => search.IncludeNonBrowsable = true));
            // Three files match "car", and the limit keeps two.
            Assert.Equal(2, Search(provider, "car", null, search => search.MaxNumResultsToGet = 2).Count);
        }

        [Fact]
        public void FolderSearch_NotRecursive_TakesTheFolderFiles_Recursive_TheFilesUnderItsPath()
        {
            NetworkProvider provider = Load(Root);
            ISearchFolder cars = provider.RootFolder.FindSubfolder("Cars");

            // Without Recursive, only files directly in Cars are returned. Recursive also takes
            // racer.cdr from Cars/Sports.
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/blue-car.jpg" }, Search(provider, "car", cars));
            Assert.Equal(new[] { "Cars/red-car.cdr", "Cars/blue-car.jpg", "Cars/Sports/racer.cdr" }, Search(provider, "car", cars, search => search.Recursive = true));
        }

        [Fact]
        public void TemplateTitle_IsEmpty_ForALanguageTheDatabaseHasNoColumnFor()
        {
            NetworkProvider provider = Load(Root);
            // "fr" is expected to have no title column in the database.
            provider.Language = "fr";

            Assert.Equal("", provider.CategoryDictionary["flyer"].Single().Title);
        }
    }
}
