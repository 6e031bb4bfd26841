/*
 * Runs a console walk-through of the Network provider on a content folder given as the first
 * argument. It registers that folder's full path, checks that the provider is available, and
 * prints its landing text and the root folder's subfolders. It then reads the remaining arguments
 * into an optional scope folder, template filters and keywords. One non-recursive search is
 * started and waited on, and each result is printed with any title and cached size. The exit code
 * is 1 when the provider is unavailable, 2 when the named folder is missing, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Cyrofen.Utilities;
using Providers;
using SearchOnline;

namespace Example
{
    /// <summary>
    /// Does the host program's part: loads the Network provider on a content folder, then browses and searches it.
    /// Usage: CONTENT_FOLDER [--in FOLDER] [--type TYPE | --industry INDUSTRY] [KEYWORD ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Set before the provider is built, with the separator trimmed, so a relative
            // "content/" run from "/home/x" becomes "/home/x/content".
            MediaKeys.KeyMap["Cyrofen Content"] = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
            NetworkProvider provider = new NetworkProvider();
            if (!provider.IsAvailable)
            {
                Console.WriteLine("Network: unavailable");
                Console.WriteLine(provider.LandingPageUnavailableTooltip);
                return 1;
            }
            Console.WriteLine("Network: available");
            Console.WriteLine(provider.LandingPageShortText);

            Console.WriteLine(provider.RootFolder.Icon);
            foreach (ISearchFolder folder in provider.RootFolder.Subfolders)
            {
                Console.WriteLine(folder.Path);
            }

            string folderName = null, templateType = null, templateIndustry = null;
            List<string> keywords = new List<string>();
            // Starts at 1 to skip the content folder; each flag consumes the next argument, so
            // "--in Docs report q3" gives folder "Docs" and keywords "report" and "q3", and a
            // repeated flag keeps its last value.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--in")
                    folderName = args[++i];
                else if (args[i] == "--type")
                    templateType = args[++i];
                else if (args[i] == "--industry")
                    templateIndustry = args[++i];
                else
                    keywords.Add(args[i]);
            }

            // Stays null without --in, and that null goes straight to NewSearch.
            ISearchFolder scope = null;
            if (folderName != null)
            {
                scope = provider.RootFolder.FindSubfolder(folderName);
                if (scope == null)
                {
                    Console.WriteLine("No folder " + folderName + " under " + provider.RootFolder.Path);
                    return 2;
                }
            }

            ISearch search = provider.NewSearch(scope);
            // With no keywords the search falls back to the pattern "*.*".
            search.Keywords = keywords.Count > 0 ? string.Join(" ", keywords) : "*.*";
            search.Recursive = false;
            search.IncludeFolders = true;
            ((ITemplateSearch)search).TemplateType = templateType;
            ((ITemplateSearch)search).TemplateIndustry = templateIndustry;
            search.Start();
            // Results are counted and listed only after Wait returns.
            search.Wait();
            Console.WriteLine("Search \"" + search.Keywords + "\": " + search.Results.Count + " result(s)");
            foreach (ISearchResultViewModel result in search.Results)
            {
                // The size is printed only when metadata comes back non-null, just as the title is
                // bracketed only when present.
                CachedMetaData metaData = provider.GetCachedMetaData(result.Path);
                Console.WriteLine(result.Path + (result.Title != null ? " [" + result.Title + "]" : "")
                    + (metaData != null ? " " + metaData.Size + " bytes" : ""));
            }

            PrintCategories(provider, "Template type", provider.GetTemplateTypes());
            PrintCategories(provider, "Template industry", provider.GetTemplateIndustries());
            return 0;
        }

        /// <summary>
        /// Each category name is also the key used to look up its items in CategoryDictionary.
        /// </summary>
        static void PrintCategories(NetworkProvider provider, string kind, List<string> categories)
        {
            foreach (string category in categories)
            {
                Console.WriteLine(kind + ": " + category);
                foreach (ISearchResultViewModel item in provider.CategoryDictionary[category])
                {
                    Console.WriteLine("  " + item.Path + " [" + item.Title + "]");
                }
            }
        }
    }
}
