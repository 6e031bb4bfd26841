/*
 * Wraps a read-only SQLite content database that sits beside a content root folder and answers
 * folder, keyword, template and asset-type queries against it, mapping database rows back to
 * file-system paths under that root. Setting ContentRoot drops any open connection and, if no
 * location was set yet, derives the database file path; IsAvailable then opens the connection
 * lazily, and that open requires browsable child folders of the root and loads the asset type
 * lists. The Begin methods and SearchBySingleKeyword return live readers of file ids, which
 * ReadNext walks, resolving each id through GetFileInfo and GetFullPath, which climbs
 * Folders.parentID links up to the root. Two folder classes expose the root to a search-folder
 * tree: one lists its sub folders from the database on first demand, the other has no path and no
 * children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using System.Data.Common;
using System.Data;

using Providers;

namespace SearchOnline
{
  //==============================================================================
  //
  public class NetworkContentDatabase
  {
    /// <summary>
    /// File-system folder that holds the content; the literal "NODISC" is treated as no root by
    /// both the ContentRoot setter and IsAvailable.
    /// </summary>
    private string m_ContentRoot = null;
    /// <summary>
    /// Open connection, or null when it was never opened, when the root changed, or after a failed
    /// open; null is what makes IsAvailable try OpenDatabase again.
    /// </summary>
    private DbConnection m_DataBase = null;



    //==============================================================================
    //
    public NetworkContentDatabase()
    {
    }



    //==============================================================================
    //
    public string ContentRoot
    {
      get
      {
        return m_ContentRoot;
      }
      set
      {
        m_ContentRoot = value;
        // Dropping the connection makes the next IsAvailable open the database afresh for the new
        // root.
        m_DataBase = null;
        // DatabaseLocation is derived only while it is still null, so a location assigned earlier
        // survives later root changes; e.g. a root of X:\Lib gives X:\Lib\Content.DB3 where the
        // separator is a backslash.
        if ( DatabaseLocation == null && value != null && value != "NODISC" )
        {
          DatabaseLocation = ContentRoot + Path.DirectorySeparatorChar + "Content.DB3";
        }
      }
    }



    //==============================================================================
    //
    public bool IsAvailable
    {
      get
      {
        // No root, or the NODISC marker, reports unavailable without touching the file system.
        if ( ContentRoot == null || ContentRoot == "NODISC" ) return false;
        if ( m_DataBase != null ) return true;
        // The open happens on first use, and every later call after a failed open repeats the file
        // check and the open.
        return OpenDatabase();
      }
    }



    //==============================================================================
    // db3 file on network drive
    //
    public string DatabaseLocation { get; set; }



    //==============================================================================
    // Opens the CONTENT root database
    //
    private bool OpenDatabase()
    {
      // Both the root and the file location are needed, since the open below also queries folders
      // under the root.
      if ( ContentRoot == null || DatabaseLocation == null ) return false;
      if ( File.Exists( DatabaseLocation ) == false ) return false;

      try
      {
        DbProviderFactory factory = System.Data.Common.DbProviderFactories.GetFactory("System.Data.SQLite");
        m_DataBase = factory.CreateConnection();
        string sPath = DatabaseLocation;

        // A path starting with a backslash gets one more prepended, so \\host\share\Content.DB3 is
        // passed as \\\host\share\Content.DB3.
        if ( DatabaseLocation.StartsWith( @"\" ) )
        {
          sPath = @"\" + DatabaseLocation;
        }

        // Read Only=True means this connection is used for SELECT queries only; the same
        // connection serves every query method of the class.
        m_DataBase.ConnectionString = @"Data Source=" + sPath + @"; Read Only=True; Default IsolationLevel=ReadCommitted; Page Size=2048";
        m_DataBase.Open();

        DbCommand pragmaCommand = m_DataBase.CreateCommand();
        pragmaCommand.CommandType = System.Data.CommandType.Text;

        pragmaCommand.CommandText = "PRAGMA synchronous=OFF";
        pragmaCommand.ExecuteNonQuery();

        pragmaCommand.CommandText = "PRAGMA count_changes=OFF";
        pragmaCommand.ExecuteNonQuery();

        pragmaCommand.CommandText = "PRAGMA read_uncommitted=TRUE";
        pragmaCommand.ExecuteNonQuery();

        pragmaCommand.CommandText = "PRAGMA temp_store=MEMORY";
        pragmaCommand.ExecuteNonQuery();

        pragmaCommand.CommandText = "PRAGMA journal_mode=OFF";
        pragmaCommand.ExecuteNonQuery();

        pragmaCommand.CommandText = "PRAGMA cache_size=15000";
        pragmaCommand.ExecuteNonQuery();

        // make sure the DB really contains records
        List<string> folders = new List<string>();
        // m_DataBase is already assigned at this point, so FindSubFolders queries through the new
        // connection; any failure inside it clears the list, which is treated the same as an empty
        // database.
        FindSubFolders( ContentRoot, false, null, folders );
        if ( folders.Count == 0 )
        {
          // Resetting to null makes IsAvailable report false now and retry the open on its next
          // call.
          m_DataBase = null;
          return false;
        }

        // Fills AssetTypes and AssetSubTypes; it catches its own failures, so a problem there does
        // not fail the open.
        GetAssetTypesAndSubTypes();
      }
      catch ( Exception )
      {
        m_DataBase = null;
        return false;
      }

      return true;
    }



    //==============================================================================
    // find all browsable sub folders directly under the specified parent folder path
    // clears the folders list param on failure
    // folders == full paths of the sub folders
    //
    public void FindSubFolders( string parentPath, bool bRecursive, Regex regEx, List<String> folders )
    {
      try
      {
        if ( regEx == null )
        {
          // A null filter becomes a match-everything pattern; with IgnoreCase and the name
          // lowercased at the match, caller patterns match regardless of case.
          regEx = new Regex( ".*", RegexOptions.Compiled | RegexOptions.IgnoreCase );
        }

        // With bRecursive true GetSearchFolderID always returns null, so the method returns here
        // and adds nothing to the list.
        int? pathID = GetSearchFolderID( parentPath, bRecursive );
        if ( ! pathID.HasValue ) return;

        DbCommand command = m_DataBase.CreateCommand();
        command.CommandType = System.Data.CommandType.Text;
        command.CommandText = "SELECT Folders.name, Folders.parentID, Folders.browsable FROM Folders";

        if ( pathID.HasValue )
        {
          command.CommandText += " WHERE (Folders.parentID = '" + pathID + "')";
        }

        DbDataReader reader = command.ExecuteReader();

        while ( reader.Read() )
        {
          // Rows whose own browsable flag is 0 are skipped before any path work.
          int browsable = Convert.ToInt32( reader.GetValue( 2 ) );
          if ( browsable == 0 ) continue;
          string name = reader.GetString( 0 );
          // The filter is matched against the folder's bare name, not its full path.
          if ( ! regEx.Match( name.ToLower() ).Success ) continue;
          int parentID = Convert.ToInt32( reader.GetValue( 1 ) );

          // GetFullPath rebuilds the full path by walking up from the folder's parent and
          // recomputes browsable over all its ancestors.
          string path = GetFullPath( name, parentID, ref browsable );

          // A folder is added only when a path came back and the directory exists on disk, so
          // database folders missing under the root are dropped.
          if ( path != null && Directory.Exists( path ) )
          {
            folders.Add( path );
          }
        }
      }
      catch ( Exception )
      {
        // Partial results are discarded on any failure, so callers see an empty list rather than a
        // truncated one.
        folders.Clear();
      }
    }



    //==============================================================================
    //
    public enum TemplateCategory { Type, Industry };



    //==============================================================================
    //
    public DbDataReader BeginTemplateCategorySearch( TemplateCategory category )
    {
      // Only the root is checked; if the connection was never opened, CreateCommand fails and the
      // catch returns null.
      if ( ContentRoot == null ) return null;

      try
      {
        DbCommand command = m_DataBase.CreateCommand();

        // Type reads from the template type tables, any other value from the industry tables; LIKE
        // '%' matches every non-null name, so the reader yields each (fileID, name) pair of the
        // category in columns 0 and 1, the layout the second ReadNext overload expects.
        if ( category == TemplateCategory.Type )
          command.CommandText = @"SELECT TemplateTypeToFiles.fileID, TemplateType.type FROM TemplateTypeToFiles "
                              + @" INNER JOIN TemplateType ON TemplateTypeToFiles.typeID = TemplateType.id "
                              + @" WHERE (TemplateType.type LIKE '%')";
        else
          command.CommandText = @"SELECT TemplateIndustryToFiles.fileID, TemplateIndustry.industry FROM TemplateIndustryToFiles "
                              + @" INNER JOIN TemplateIndustry ON TemplateIndustryToFiles.industryID = TemplateIndustry.id "
                              + @" WHERE (TemplateIndustry.industry LIKE '%')";


        if ( command.CommandText.Length > 0 )
        {
          command.CommandType = System.Data.CommandType.Text;
          return command.ExecuteReader();
        }
      }
      catch ( Exception )
      {
      }

      // Null signals failure; ReadNext treats a null reader as having no rows.
      return null;
   }



    //==============================================================================
    //
    public DbDataReader BeginTemplateSearch( string templateType, string templateIndustry )
    {
      if ( ContentRoot == null ) return null;

      try
      {
        DbCommand command = m_DataBase.CreateCommand();

        // A type filter takes precedence, and the industry filter is used only when no type is
        // given; the value is lowercased and compared with =, which SQLite evaluates
        // case-sensitively by default, so only lowercase stored names match.
        if ( templateType != null && templateType != "" )
        {
          command.CommandText = @"SELECT TemplateTypeToFiles.fileID FROM TemplateTypeToFiles "
                              + @" INNER JOIN TemplateType ON TemplateTypeToFiles.typeID = TemplateType.id "
                              + @" WHERE (TemplateType.type = @templateType)";
          AddParameter( command, "@templateType", templateType.ToLower() );
        }
        else if ( templateIndustry != null && templateIndustry != "" )
        {
          command.CommandText = @"SELECT TemplateIndustryToFiles.fileID FROM TemplateIndustryToFiles "
                              + @" INNER JOIN TemplateIndustry ON TemplateIndustryToFiles.industryID = TemplateIndustry.id "
                              + @" WHERE (TemplateIndustry.industry = @templateIndustry)";
          AddParameter( command, "@templateIndustry", templateIndustry.ToLower() );
        }

        // When neither filter is given no SQL is set, and the method returns null either through
        // this check or through the catch.
        if ( command.CommandText.Length > 0 )
        {
          command.CommandType = System.Data.CommandType.Text;
          return command.ExecuteReader();
        }
      }
      catch ( Exception )
      {
      }

      return null;
   }



    //==============================================================================
    //
    public DbDataReader BeginBooleanSearch( List<string> words, int? folderID, string templateType, string templateIndustry )
    {
      // Each entry of words is one token: AND, OR and NOT (in any case) are operators, and every
      // other non-empty entry is a search term.
      if ( words == null ) return null;
      if ( ContentRoot == null ) return null;

      try
      {
        DbCommand command = m_DataBase.CreateCommand();

        // The flags record whether the last token was an operator; starting with bPrevWasRegWord
        // true keeps the first term from getting a leading AND.
        bool bPrevWasRegWord = true;
        bool bPrevWasOR      = false;
        bool bPrevWasNOT     = false;

        foreach ( string word in words )
        {
          if ( word.Length == 0 ) continue;

          if ( string.Compare( word, "AND", true ) == 0 )
          {
            command.CommandText += @" AND ";
            bPrevWasRegWord = true;
            continue;
          }

          if ( string.Compare( word, "OR", true ) == 0 )
          {
            command.CommandText += @" OR ";
            bPrevWasOR = true;
            continue;
          }

          if ( string.Compare( word, "NOT", true ) == 0 )
          {
            // NOT becomes AND NOT, so ["red","NOT","car"] keeps files with a red keyword that have
            // no car keyword.
            command.CommandText += @" AND NOT ";
            bPrevWasNOT = true;
            continue;
          }
          else
          {
            // Two terms in a row get an implicit AND; e.g. ["red","car"] produces "... IN (red)
            // AND Files.ID IN (car)", while ["red","OR","blue"] joins the two with OR.
            if( ! bPrevWasRegWord && ! bPrevWasOR && ! bPrevWasNOT )
            {
              command.CommandText += @" AND ";
            }
          }

          // The SELECT prefix is written only when no text has been set yet on the command.
          if ( command.CommandText == null )
          {
            command.CommandText    = @"SELECT Files.ID FROM Files WHERE ";
          }

          // Each term becomes a subquery of file ids whose keywords match it; SearchWordToSQL
          // attaches a new @wordN parameter for every term, so repeated terms do not clash.
          command.CommandText += @"Files.ID IN (SELECT Files.ID FROM Keywords INNER JOIN KeywordsToFiles ON KeywordsToFiles.keywordID = Keywords.id INNER JOIN Files ON Files.id = KeywordsToFiles.fileID WHERE "
                               + SearchWordToSQL( command, word ) + ")";

          bPrevWasRegWord = false;
          bPrevWasOR      = false;
          bPrevWasNOT     = false;
        }

        // The template filters use their own parameter names, added after all @wordN parameters,
        // and narrow the keyword result with AND.
        if ( templateType != null && templateType != "" )
        {
          command.CommandText += @"AND Files.ID IN (SELECT Files.ID FROM TemplateType INNER JOIN TemplateTypeToFiles ON TemplateTypeToFiles.typeID = TemplateType.id INNER JOIN Files ON Files.id = TemplateTypeToFiles.fileID WHERE (TemplateType.type = @templateType))";
          AddParameter( command, "@templateType", templateType.ToLower() );
        }

        if ( templateIndustry != null && templateIndustry != "" )
        {
          command.CommandText += @"AND Files.ID IN (SELECT Files.ID FROM TemplateIndustry INNER JOIN TemplateIndustryToFiles ON TemplateIndustryToFiles.industryID = TemplateIndustry.id INNER JOIN Files ON Files.id = TemplateIndustryToFiles.fileID WHERE (TemplateIndustry.industry = @templateIndustry))";
          AddParameter( command, "@templateIndustry", templateIndustry.ToLower() );
        }

        if ( folderID.HasValue )
        {
          // The folder id is an int, written into the SQL as a quoted literal; only files directly
          // in that folder are kept.
          command.CommandText += @"AND (Files.parentID = '" + folderID + @"')";
        }

        command.CommandType = System.Data.CommandType.Text;

        // The caller owns the returned reader and reads it with ReadNext.
        return command.ExecuteReader();
      }
      catch ( Exception )
      {
      }

      return null;
    }



    //==============================================================================
    //
    public DbDataReader BeginBrowseByFolder( int? folderID )
    {
      // Unlike the other Begin methods there is no try and no root check, so failures propagate to
      // the caller; a null folderID returns every file id in the database.
      DbCommand command = m_DataBase.CreateCommand();

      command.CommandText = @"SELECT Files.ID FROM Files";

      if ( folderID.HasValue )
      {
        command.CommandText += @" WHERE (Files.parentID = '" + folderID + @"')";
      }

      command.CommandType = System.Data.CommandType.Text;

      return command.ExecuteReader();
    }



    //==============================================================================
    //
    public int? GetSearchFolderID( string path, bool bRecursive )
    {
      int? folderID = null;

      // A null path or a recursive request yields null, meaning no folder restriction for the
      // Begin methods that take a folderID.
      if ( path != null && ! bRecursive )
      {
        // The root prefix is rewritten to "Content", the top folder name used in the database;
        // e.g. root X:\Lib and path X:\Lib\Clipart give Content\Clipart, which GetFolderID
        // resolves one segment at a time; Replace rewrites every occurrence of the root string,
        // not just the prefix.
        string databasePath = path.Replace( ContentRoot, @"Content" );
        folderID = GetFolderID( databasePath, m_DataBase );
      }

      return folderID;
    }



    //==============================================================================
    //
    public DbDataReader SearchBySingleKeyword( string word, int? folderID )
    {
      DbCommand command = m_DataBase.CreateCommand();
      // User wildcards * become SQLite LIKE wildcards %; a null word throws, as this method has no
      // try.
      string pattern = word.Replace( '*', '%' );

      // A file extension pattern is matched against file names rather than keywords; e.g. *.jpg
      // becomes %.jpg and the query keeps names LIKE '%%.jpg', i.e. ending in .jpg,
      // case-insensitively for ASCII.
      if ( IsFileExtension( pattern ) )
      {
        command.CommandText = @"SELECT Files.ID FROM Files WHERE (Files.name LIKE '%' || @pattern)";
        AddParameter( command, "@pattern", pattern );
      }
      else
      {
        // Any other word goes through the keyword tables with the same prefix-of-any-word matching
        // as the boolean search.
        command.CommandText = @"SELECT Files.id FROM Keywords INNER JOIN KeywordsToFiles ON KeywordsToFiles.keywordID = Keywords.id INNER JOIN Files ON Files.id = KeywordsToFiles.fileID WHERE "
                            + SearchWordToSQL( command, pattern );
      }
      if ( folderID.HasValue )
      {
        // Optional restriction to files directly inside one folder, appended after either query
        // form.
        command.CommandText += @"AND (Files.parentID = '" + folderID + @"')";
      }

      command.CommandType = System.Data.CommandType.Text;
      return command.ExecuteReader();
    }



    //==============================================================================
    //
    private bool IsFileExtension( string searchWord )
    {
      // Strings shorter than two characters are compared unchanged and never match any of the
      // extensions.
      if ( searchWord.Length >= 2 )
      {
        /* if searchWord does not start with % followed by a dot.
         * Dot represents a file extension, and can be preceeded only by "%" */
        if ( searchWord.Substring(0, 2) != "%." )
        {
          /* Prepend %. to searchWord for the file extension comparison
           * eg.    " %.cdr " , which includes " *.cdr " reserved for fileExtension comparison */
          searchWord = "%." + searchWord;
        }
      }

      // Case-insensitive comparison against a fixed set of seven extensions; only these count as
      // extension searches.
      return ( string.Compare( searchWord, "%.cdr" , true ) == 0
            || string.Compare( searchWord, "%.des" , true ) == 0
            || string.Compare( searchWord, "%.jpg" , true ) == 0
            || string.Compare( searchWord, "%.cpt" , true ) == 0
            || string.Compare( searchWord, "%.pat" , true ) == 0
            || string.Compare( searchWord, "%.ttf" , true ) == 0
            || string.Compare( searchWord, "%.otf" , true ) == 0 );
    }



    //==============================================================================
    //
    private string SearchWordToSQL( DbCommand command, string word )
    {   // SQLite uses % as wildcard so we need to use it instead of *
      string wildcard = word.Replace( '*', '%' ); // replace '*' with '%'
      // The name comes from the current parameter count, so successive calls on one command
      // produce @word0, @word1 and so on.
      string parameterName = "@word" + command.Parameters.Count;

      // using quotes? search for the exact keyword. ( hard match )
      if ( word.IndexOf( '"' ) != -1 )
      {
        AddParameter( command, parameterName, wildcard.Replace( "\"", "" ) );
        return @"(Keywords.keyword = " + parameterName + @") ";
      }
      else
      { // not using quotes? do a word beginning search instead of just a starting substring search.
        AddParameter( command, parameterName, wildcard );
        // Without quotes a keyword matches when it starts with the word or contains a space
        // followed by the word; e.g. car matches car, cartoon and red car but not scar.
        return "(Keywords.keyword LIKE " + parameterName + " || '%' OR Keywords.keyword LIKE '% ' || " + parameterName + " || '%') ";
      }
    }



    //==============================================================================
    //
    private static void AddParameter( DbCommand command, string name, object value )
    {
      // The parameter is created by the command, so its type suits whatever provider produced the
      // connection.
      DbParameter parameter = command.CreateParameter();
      parameter.ParameterName = name;
      parameter.Value = value;
      command.Parameters.Add( parameter );
    }


 
    //==============================================================================
    //
    public bool ReadNext( DbDataReader reader, ref int fileID, ref string filename, ref int parentID, ref int assetTypeID, ref int assetSubTypeID )
    {
      // Advances the reader one row and resolves the id in column 0 through GetFileInfo; false
      // means end of rows, a null reader or any failure, so a read loop stops at the first row
      // that cannot be resolved.
      try
      {
        if ( reader == null ) return false;
        if ( ! reader.Read() ) return false;

        fileID = reader.GetInt32( 0 );

        // The ref arguments are filled by GetFileInfo, with the asset ids already shifted down by
        // one.
        if ( GetFileInfo( fileID, ref filename, ref parentID, ref assetTypeID, ref assetSubTypeID ) )
        {
          return true;
        }
      }
      catch ( Exception )
      {
      }

      return false;
    }

    //==============================================================================
    //
    public bool ReadNext( DbDataReader reader, string language, ref string filePath, ref string category, ref string title )
    {
      // Expects the two-column readers from BeginTemplateCategorySearch: file id in column 0 and
      // category name in column 1.
      try
      {
        if ( reader == null ) return false;
        if ( ! reader.Read() ) return false;

        int    fileID     = reader.GetInt32(0);
        // category is set before the file lookup, so it can be updated even when the method then
        // returns false.
        category          = reader.GetString(1);
        int    parentID   = 0;
        string filename   = null;
        int    browsable  = 1;
        int    assetTypeID = 0;
        int    assetSubTypeID = 0;

        // browsable is only a required argument here; GetFullPath resets it and its result is not
        // returned.
        if ( GetFileInfo( fileID, ref filename, ref parentID, ref assetTypeID, ref assetSubTypeID ) )
        {
          filePath = GetFullPath( filename, parentID, ref browsable );
          // The title comes from the language column of TemplateTitles; an unknown or invalid
          // language yields "".
          title = GetFileTitle( fileID, language );
          return true;
        }
      }
      catch ( Exception )
      {
      }

      return false;
    }

    //==============================================================================
    //
    public string GetFileTitle( int fileID, string language )
    {
      try
      {
        // language is spliced in as a column name, so only word characters (letters, digits,
        // underscore) are accepted; e.g. en selects column en, and a name with no such column
        // makes the query fail and the catch return "".
        if ( language == null || ! Regex.IsMatch( language, @"^\w+$" ) ) return "";

        DbCommand command = m_DataBase.CreateCommand();
        command.CommandText = @"SELECT " + language + " FROM TemplateTitles WHERE (TemplateTitles.fileID = '" + fileID.ToString() + @"')";
        command.CommandType = System.Data.CommandType.Text;

        DbDataReader reader = command.ExecuteReader();
        if ( reader != null && reader.Read() )
        {
          // Only the first matching row is read.
          return reader.GetString(0);
        }
      }
      catch ( Exception ){}

      return "";
    }



    //==============================================================================
    //
    public bool GetFileInfo( int fileID, ref string filename, ref int parentID, ref int assetTypeID, ref int assetSubTypeID )
    {
      try
      {
        DbCommand command = m_DataBase.CreateCommand();
        // The id is an int, written into the SQL as a quoted literal; at most the first row is
        // used.
        command.CommandText = @"SELECT Files.name, Files.parentID, Files.assetTypeID, Files.assetSubTypeID FROM Files WHERE (Files.id = '" + fileID.ToString() + @"')";
        command.CommandType = System.Data.CommandType.Text;

        DbDataReader reader = command.ExecuteReader();
        if ( reader != null && reader.Read() )
        {
          // fill in the rest of the info from the specified id
          filename          = reader.GetString(0);
          parentID          = reader.GetInt32(1);
          // Stored asset ids are shifted down by one, so a stored 1 is returned as 0.
          assetTypeID       = reader.GetInt32(2) - 1;
          assetSubTypeID    = reader.GetInt32(3) - 1;
        }

        return true;
      }
      catch ( Exception )
      {
      }

      return false;
    }



    //==============================================================================
    //
    public List<AssetType> AssetTypes { get; set; }

    //==============================================================================
    //
    public List<AssetSubType> AssetSubTypes { get; set; }


    //==============================================================================
    //
    public void GetAssetTypesAndSubTypes()
    {
      try
      {
        // Both lists are built anew on each call, in the row order the query returns.
        AssetTypes = new List<AssetType>();
        DbCommand command = m_DataBase.CreateCommand();
        command.CommandType = System.Data.CommandType.Text;
        command.CommandText = @"SELECT AssetType.type FROM AssetType";
        DbDataReader reader = command.ExecuteReader();

        while ( reader.Read() )
        {
          string assetType = reader.GetString(0).ToLower();

          // Names are matched in lowercase; powerclip_frame and text_frame both map to Vector,
          // photoobject maps to Other, and unknown names are skipped, so a list can be shorter
          // than its table.
          switch ( assetType )
          {
              case "patternvector":
                AssetTypes.Add( AssetType.PatternVector );
                break;
              case "patternbitmap":
                AssetTypes.Add( AssetType.PatternBitmap );
                break;
              case "fill":
                AssetTypes.Add( AssetType.Fill );
                break;
              case "framebitmap":
                AssetTypes.Add( AssetType.FrameBitmap );
                break;
              case "imagelist":
                AssetTypes.Add( AssetType.ImageList );
                break;
              case "vector":
                AssetTypes.Add( AssetType.Vector );
                break;
              case "powerclip_frame":
                AssetTypes.Add( AssetType.Vector );
                break;
              case "text_frame":
                AssetTypes.Add( AssetType.Vector );
                break;                
              case "bitmap":
                AssetTypes.Add( AssetType.Bitmap );
                break;
              case "template":
                AssetTypes.Add( AssetType.Template );
                break;
              case "font":
                AssetTypes.Add( AssetType.Font );
                break;
              case "photoobject":
                AssetTypes.Add( AssetType.Other );
                break;
          }
        }

        // Sub types are read with a second command on the same connection.
        DbCommand command2 = m_DataBase.CreateCommand();
        AssetSubTypes = new List<AssetSubType>();
        command2.CommandText = @"SELECT AssetSubType.type FROM AssetSubType";
        DbDataReader reader2 = command2.ExecuteReader();

        while ( reader2.Read() )
        {
          string assetSubType = reader2.GetString(0).ToLower();

          // Only three sub type names are recognized; any other row adds nothing.
          switch ( assetSubType )
          {
              case "bitmap-tiles":
                AssetSubTypes.Add( AssetSubType.BitmapTiles );
                break;
              case "vector-tiles":
                AssetSubTypes.Add( AssetSubType.VectorTiles );
                break;
              case "fountain":
                AssetSubTypes.Add( AssetSubType.Fountain );
                break;
          }
        }
      }
      catch ( Exception )
      {
        // A failure empties the lists rather than leaving them partly filled.
        AssetTypes.Clear();
        AssetSubTypes.Clear();
      }
    }



    //==============================================================================
    // browsable is set to FALSE if any parent folder is not browsable
    //
    public string GetFullPath( string fileName, int parentID, ref int browsable )
    {
      try
      {
        string sPath = fileName;
        // browsable starts at 1 and is ANDed with every ancestor's flag, so with 0/1 flags a
        // single 0 on the way up leaves it at 0.
        browsable = 1;

        // Walks up one folder per query until reaching a folder whose parentID is 0.
        while ( parentID != 0 )
        {
          DbCommand command = m_DataBase.CreateCommand();
          command.CommandText = @"SELECT Folders.name, Folders.parentID, Folders.browsable FROM Folders WHERE (Folders.id = '" + parentID.ToString() + @"')";
          command.CommandType = System.Data.CommandType.Text;

          DbDataReader reader = command.ExecuteReader();
          if ( reader != null && reader.HasRows )
          {
            while ( reader.Read() )
            {
              if ( reader != null )
              {
                string name = reader.GetString(0);
                parentID = Convert.ToInt32( reader.GetValue( 1 ) );

                // The folder with parentID 0 is the top folder and its name is not added, so it
                // maps to ContentRoot itself; e.g. a.cdr in Clipart (parent 1) under Content
                // (parent 0) gives ContentRoot\Clipart\a.cdr.
                if ( parentID != 0 ) sPath = Path.Combine( name, sPath );

                browsable &= Convert.ToInt32( reader.GetValue( 2 ) );
              }
            }
          }
        }

        // Null is returned on any failure, which FindSubFolders uses to skip the folder.
        return Path.Combine( ContentRoot, sPath );
      }
      catch ( Exception )
      {
        return null;
      }
    }



    //==============================================================================
    // gets the private folderID from the relevant folder path
    //
    private static int? GetFolderID( string path, DbConnection db )
    {
      // An empty path or a single backslash ends the recursion with no parent id.
      if ( path == "" || path == @"\" ) return null;

      // The parent's id is resolved first by recursing on the directory part, so
      // Content\Clipart\Fills looks up Content, then Clipart under it, then Fills under that.
      int? parentID = GetFolderID( Path.GetDirectoryName( path.TrimEnd( new char[] { Path.DirectorySeparatorChar } ) ), db );
      string currentFolder = Path.GetFileName( path );

      try
      {
        DbCommand command = db.CreateCommand();
        command.CommandText = @"SELECT Folders.id FROM Folders WHERE (Folders.name = @name) AND (Folders.parentID = @parentID)";
        command.CommandType = System.Data.CommandType.Text;
        AddParameter( command, "@name", currentFolder );
        // A null parent id is sent as an empty string, because ToString of an empty int? returns
        // "".
        AddParameter( command, "@parentID", parentID.ToString() );

        DbDataReader reader = command.ExecuteReader();
        if ( reader != null )
        {
          while ( reader.Read() )
          {
            int folderID = reader.GetInt32( 0 );
            // The first matching row wins if names repeat under one parent.
            return folderID;
          }
        }
      }
      catch ( Exception )
      {

      }

      // No matching folder, or any failure, gives null.
      return null;
    }
  }


  /// <summary>
  /// Root node of the search-folder tree for one provider, with its children listed from the
  /// content database.
  /// </summary>
  internal class NetworkRootFolder : ISearchFolder
  {
    /// <summary>
    /// Filled once by Subfolders and kept for the node's lifetime.
    /// </summary>
    protected SearchList<ISearchFolder> m_subFolders = new SearchList<ISearchFolder>();

    public NetworkRootFolder( IProvider provider, NetworkContentDatabase database )
    {
      Provider = provider;
      Database = database;
      AreChildrenLoaded = false;
    }

    //==============================================================================
    //
    public bool CanInvert { get {return false;} }
    public virtual bool HasChildren
    {
      get
      {
        // Before loading, an available provider is assumed to have children, so the node can show
        // as expandable without a database query.
        if ( ! Provider.IsAvailable ) return false;
        if ( ! AreChildrenLoaded ) return true;
        return ( Subfolders.Count > 0 );
      }
    }
    public virtual SearchList<ISearchFolder> Subfolders
    {
      get
      {
        // Children are loaded on first access only.
        if ( ! AreChildrenLoaded )
        {
          try
          {
            if( Provider.IsAvailable )
            {
              List<string> folders = new List<string>();
              Database.FindSubFolders( Path, /* bRecursive */ false, /* regEx */ null, folders );
              // Sorted by full path with the default string comparer before the folder objects are
              // made.
              folders.Sort();

              foreach ( string folder in folders )
              {
                // Each child folder object is obtained from the provider by its full path.
                m_subFolders.Add( Provider.GetFolder( folder ) );
              }
            }

            // The flag is set only when the block finishes, so an exception leaves it false and
            // the next access runs the load again; when the provider is unavailable it is set with
            // the list left empty.
            AreChildrenLoaded = true;
          }
          catch ( Exception )
          {
          }
        }

        return m_subFolders;
      }
    }
    /// <summary>
    /// The title always comes from the provider and the setter ignores its value.
    /// </summary>
    public string Title { get { return Provider.Title; } set{} }
    public string FullDisplayName { get { return Path; } }
    /// <summary>
    /// Path follows the database's current ContentRoot, so changing the root changes this node's
    /// path.
    /// </summary>
    public string Path { get { return Database.ContentRoot; } }
    public override string ToString(){ return Title; }

    //==============================================================================
    // ISearchResultsFolderSource
    //
    public bool LoadChildrenOnDemand { get { return true; } }
    public bool AreChildrenLoaded    { get; private set; }

    //==============================================================================
    // ISearchFolder
    //
    public bool CanAcceptFileDrops   { get {return false;} }
    public bool CanAcceptFolderDrops { get {return false;} }
    public bool IsReadOnly           { get {return true;}  }
    public IProvider Provider { get; set; }
    public NetworkContentDatabase Database { get; set; }
    public ISearchFolderManipulator Manipulator { get { return null; } }
    public ISearchResultItem SearchResultItem { get { return null; } }
    public ISearchFolder FindSubfolder( string pathToFind )
    {
      foreach ( ISearchFolder folder in Subfolders )
      {
        // pathToFind is relative to this root and compared case-insensitively against direct
        // children only; e.g. root X:\Lib and Clipart look for X:\Lib\Clipart, loading the
        // children first if needed.
        if ( string.Compare( folder.Path, System.IO.Path.Combine( Path, pathToFind ), true ) == 0 ) return folder;
      }
      return null;
    }
    public object Icon
    {
      get
      {
        Uri iconUri = null;

        // Registerable is checked first, so it takes precedence over availability when choosing
        // the icon.
        if ( Provider.IsRegisterable )
        {
          iconUri = new Uri( "pack://application:,,,/SearchOnline;component/CyrofenIcon.ico", UriKind.Absolute );
        }
        else if ( Provider.IsAvailable )
        {
          iconUri = new Uri( "pack://application:,,,/SearchOnline;component/content_present.ico", UriKind.Absolute );
        }
        else
        {
          iconUri = new Uri( "pack://application:,,,/SearchOnline;component/content_not_present.ico", UriKind.Absolute );
        }

        // An icon resource URI is returned, not a loaded image.
        return iconUri;
      }
    }
  }

  /// <summary>
  /// Root node with no path and no children, titled from the resource strings.
  /// </summary>
  internal class UnloadedRootNetworkFolder : ISearchFolder
  {
    public UnloadedRootNetworkFolder()
    {
    }

    //==============================================================================
    // ISearchFolder
    //
    public string Title { get{ return Resources.RootFolderName; }   set{} }
    public string FullDisplayName { get { return Title; } }
    public string Path { get { return null; } }
    public override string ToString(){ return Title; }
    public object Icon { get { return new Uri( "pack://application:,,,/SearchOnline;component/CyrofenIcon.ico", UriKind.Absolute ); } }
    //
    // ISearchResultsFolderSource
    //
    public bool LoadChildrenOnDemand { get {return true;} }
    /// <summary>
    /// Children are reported as already loaded and absent, which matches Subfolders returning null.
    /// </summary>
    public bool AreChildrenLoaded { get {return true;} }
    public bool HasChildren { get {return false;} }
    //
    public bool CanAcceptFileDrops { get {return false;} }
    public bool CanAcceptFolderDrops { get {return false;} }
    public bool IsReadOnly { get {return true;} }
    //
    public SearchList<ISearchFolder> Subfolders { get{ return null; } }
    public ISearchFolder FindSubfolder( string pathToFind ) { return null; }
    //
    public ISearchFolderManipulator Manipulator { get { return null; } }
    public ISearchResultItem SearchResultItem { get { return null; } }

    /// <summary>
    /// Unlike NetworkRootFolder, this node reports that it can be inverted.
    /// </summary>
    public bool CanInvert { get {return true;} }
  }
}
