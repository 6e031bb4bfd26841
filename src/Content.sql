-- Schema of Content.DB3, the index of a Cyrofen content folder, as NetworkContentDatabase reads it.
-- Assets' type ids are the 1-based rows of AssetType; assetSubTypeID is 0 for none or a 1-based row
-- of AssetSubType. Template type and industry names are kept lower case.

CREATE TABLE Folders (id INTEGER PRIMARY KEY, name TEXT, parentID INTEGER, browsable INTEGER);
CREATE TABLE Files (id INTEGER PRIMARY KEY, name TEXT, parentID INTEGER, assetTypeID INTEGER, assetSubTypeID INTEGER);
CREATE TABLE AssetType (id INTEGER PRIMARY KEY, type TEXT);
CREATE TABLE AssetSubType (id INTEGER PRIMARY KEY, type TEXT);
CREATE TABLE Keywords (id INTEGER PRIMARY KEY, keyword TEXT);
CREATE TABLE KeywordsToFiles (keywordID INTEGER, fileID INTEGER);
CREATE TABLE TemplateType (id INTEGER PRIMARY KEY, type TEXT);
CREATE TABLE TemplateTypeToFiles (typeID INTEGER, fileID INTEGER);
CREATE TABLE TemplateIndustry (id INTEGER PRIMARY KEY, industry TEXT);
CREATE TABLE TemplateIndustryToFiles (industryID INTEGER, fileID INTEGER);
CREATE TABLE TemplateTitles (fileID INTEGER, en TEXT);

-- The root folder: its parentID is the empty string, as GetFolderID looks it up.
INSERT INTO Folders (id, name, parentID, browsable) VALUES (1, 'Content', '', 1);
