/*
 * Keeps an XML-serializable catalog of screens and a two-level category tree, with lookup,
 * navigation and merge logic over them. Screens are compiled from DatabaseScreen objects,
 * capturing each child Text and DatabaseTooltip string keyed by its hierarchy path, and the whole
 * database round-trips through XmlSerializer via Save, LoadFromFile and CreateFromText. Categories
 * refer to screens only by name, either as a titleScreen or in a screens list, so most queries
 * resolve names through GetScreen and GetCategory(Screen) by linear search. Root categories live
 * in the categories list with subcategories one level beneath, and IsRootCategory and
 * GetRootCategory tell them apart by reference identity. Merge overlays another database,
 * replacing screens that carry an asset path and patching text on those that don't.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;

namespace KSPAssets.KSPedia
{
    /// <summary>
    /// Serialized as a KSPedia root element with Name and CreatedTime attributes and Categories and
    /// Screens lists.
    /// </summary>
    [Serializable]
    [XmlRoot("KSPedia")]
    public class KSPediaDatabase
    {
        /// <summary>
        /// One page's data: where its prefab lives in an asset bundle, its title, and the text and
        /// tooltip strings captured from it, each keyed by a slash-separated path below the
        /// screen's root object.
        /// </summary>
        [Serializable]
        public class Screen
        {
            [XmlAttribute("Name")]
            public string name = "";
            [XmlElement("BundleName")]
            public string bundleName = "";
            [XmlElement("AssetPath")]
            public string assetPath = "";
            [XmlElement("Title")]
            public string title = "";
            [XmlElement("Background")]
            public string background = "";
            /// <summary>
            /// Serialized as a Text element wrapping one Text element per entry, so the same
            /// element name nests twice.
            /// </summary>
            [XmlArray("Text")]
            [XmlArrayItem("Text")]
            public List<ScreenText> text = new List<ScreenText>();
            [XmlArray("Tooltips")]
            [XmlArrayItem("Tooltip")]
            public List<ScreenText> tooltips = new List<ScreenText>();

            /// <summary>
            /// Parameterless constructor needed by XmlSerializer.
            /// </summary>
            public Screen() { }

            /// <summary>
            /// Copies the identity fields from the scene component (screenName becomes name) and
            /// snapshots the text and tooltips found under it; later edits to the scene objects are
            /// not picked up until a new Screen is built.
            /// </summary>
            public Screen(DatabaseScreen screen)
            {
                bundleName = screen.bundleName;
                assetPath = screen.assetPath;
                name = screen.screenName;
                title = screen.title;

                CompileText(screen);
                CompileTooltips(screen);
            }

            private void CompileText(DatabaseScreen screen)
            {
                text.Clear();
                // The true argument includes inactive children, so text on hidden panels is
                // captured too; Unity also searches the root object itself, whose path is the
                // empty string.
                Text[] texts = screen.GetComponentsInChildren<Text>(true);
                for(int i=0; i<texts.Length; i++)
                    text.Add(new ScreenText(GetComponentURL(screen.transform, texts[i].transform), texts[i].text));
            }
            
            private void CompileTooltips(DatabaseScreen screen)
            {
                tooltips.Clear();
                // Same traversal as CompileText, but reads the text field of DatabaseTooltip
                // components instead of UI Text.
                DatabaseTooltip[] tips = screen.GetComponentsInChildren<DatabaseTooltip>(true);
                for(int i=0; i<tips.Length; i++)
                    tooltips.Add(new ScreenText(GetComponentURL(screen.transform, tips[i].transform), tips[i].text));
            }

            /// <summary>
            /// Builds the path of t below root by recursing up through parents and joining object
            /// names with '/', leaving root's own name out. For root/Panel/Label the result is
            /// 'Panel/Label'; for root itself it is the empty string. t must be root or one of its
            /// descendants.
            /// </summary>
            public static string GetComponentURL(Transform root, Transform t)
            {
                if(t == root)
                {
                    return "";
                }

                string path = GetComponentURL(root, t.parent);
                // An empty parent path means the parent is root, so the name is returned without a
                // leading '/'.
                if(String.IsNullOrEmpty(path))
                {
                    return t.gameObject.name;
                }

                return path+"/"+t.gameObject.name;
            }

            /// <summary>
            /// Linear search by path with exact, case-sensitive comparison; returns the first match
            /// or null. Siblings with the same object name give identical paths, and only the first
            /// of them can be found.
            /// </summary>
            public ScreenText GetText(string name)
            {
                for(int i=0; i<text.Count; i++)
                {
                    if(text[i].name == name)
                        return text[i];
                }
                return null;
            }

            /// <summary>
            /// Same search as GetText, over the tooltip list.
            /// </summary>
            public ScreenText GetTooltip(string name)
            {
                for(int i=0; i<tooltips.Count; i++)
                {
                    if(tooltips[i].name == name)
                        return tooltips[i];
                }
                return null;
            }
        }

        /// <summary>
        /// A path and text pair, used both for UI labels and for tooltips.
        /// </summary>
        [Serializable]
        public class ScreenText
        {
            [XmlAttribute("Name")] public string name = "";
            [XmlElement("Text")] public string text = "";

            public ScreenText() { }
            public ScreenText(string name, string text)
            {
                this.name = name;
                this.text = text;
            }
        }

        /// <summary>
        /// A node in the category tree; it names screens instead of holding them, and the lookup
        /// methods walk only one level of subcategories.
        /// </summary>
        public class Category
        {
            [XmlAttribute("Name")]
            public string name = "";
            [XmlElement("Title")]
            public string title = "";
            [XmlElement("TitleScreen")]
            public string titleScreen = "";
            [XmlArray("Screens")]
            [XmlArrayItem("Screen")]
            public List<string> screens = new List<string>();
            [XmlArray("Subcategories")]
            [XmlArrayItem("Subcategory")]
            public List<Category> subcategories = new List<Category>();

            public Category() { }
            /// <summary>
            /// The title defaults to the name. A non-empty subcategory argument seeds one child
            /// category of that name, whose title likewise equals its name.
            /// </summary>
            public Category(string name, string subcategory = null)
            {
                this.name = name;
                this.title = this.name;
                if(!String.IsNullOrEmpty(subcategory))
                {
                    subcategories.Add(new Category(subcategory));
                }
            }

        }

        [XmlAttribute("Name")]
        public string name = "";
        [XmlAttribute("CreatedTime")]
        public long createdTime = -1;
        [XmlArray("Categories")]
        [XmlArrayItem("Category")]
        public List<Category> categories = new List<Category>();
        [XmlArray("Screens")]
        [XmlArrayItem("Screen")]
        public List<Screen> screens = new List<Screen>();

        //Creates a DB with the current time
        public KSPediaDatabase()
        {
            // XmlSerializer also runs this constructor when loading, then overwrites createdTime
            // with the stored attribute when the file has one.
            createdTime = DateTime.Now.ToBinary();
        }

        //Creates with the given name and with the current time
        public KSPediaDatabase(string name)
        {
            this.name = name;
            createdTime = DateTime.Now.ToBinary();
        }

        /// <summary>
        /// Serializes the whole object graph to path, replacing any existing file; StreamWriter
        /// writes UTF-8 by default.
        /// </summary>
        public void Save(string path)
        {
            using(StreamWriter writer = new StreamWriter(path))
            {
                XmlSerializer serializer = new XmlSerializer(GetType());
                serializer.Serialize(writer, this);
                writer.Flush();
            }
        }

        /// <summary>
        /// Exceptions from opening the file or parsing the XML reach the caller.
        /// </summary>
        public static KSPediaDatabase LoadFromFile(string path)
        {
            using(FileStream reader = File.OpenRead(path))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KSPediaDatabase));
                return serializer.Deserialize(reader) as KSPediaDatabase;
            }
        }

        /// <summary>
        /// Parses XML held in a string, using the same schema as LoadFromFile.
        /// </summary>
        public static KSPediaDatabase CreateFromText(string text)
        {
            using(MemoryStream memStream = GenerateStreamFromString(text))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KSPediaDatabase));
                return serializer.Deserialize(memStream) as KSPediaDatabase;
            }
        }

        /// <summary>
        /// Writes the string into a memory stream with StreamWriter's default UTF-8 encoding. The
        /// writer is left undisposed because disposing it would also close the returned stream.
        /// </summary>
        private static MemoryStream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Without rewinding, Deserialize would start reading at the end and find no data.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Removes screen entries only; categories keep their name references, which resolve to
        /// null until screens with those names are added again.
        /// </summary>
        public void ClearScreens()
        {
            screens.Clear();
        }

        /// <summary>
        /// Rejects a DatabaseScreen whose screenName is already present, logging an error and
        /// returning false. GetScreen treats an empty name as absent, so screens with empty names
        /// pass this check and can be added repeatedly.
        /// </summary>
        public bool AddScreen(DatabaseScreen dbScreen)
        {
            var sc = GetScreen(dbScreen);
            if(sc != null)
            {
                Debug.LogError("Database: Cannot AddScreen - Screen with name '"+dbScreen.screenName+"' already exists!");
                return false;
            }

            screens.Add(new Screen(dbScreen));
            return true;
        }

        public Screen GetScreen(DatabaseScreen dbScreen)
        {
            return GetScreen(dbScreen.screenName);
        }

        /// <summary>
        /// Returns null for a null or empty name; otherwise returns the first screen whose name
        /// matches exactly, or null.
        /// </summary>
        public Screen GetScreen(string name)
        {
            if(String.IsNullOrEmpty(name))
            {
                return null;
            }

            for(int i=0; i<screens.Count; i++)
            {
                if(screens[i].name == name)
                {
                    return screens[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns -1 when no screen has that name, including for an empty name.
        /// </summary>
        public int GetScreenIndex(string name)
        {
            var screen = GetScreen(name);
            if(screen == null)
            {
                return -1;
            }

            return screens.IndexOf(screen);
        }

        /// <summary>
        /// Resolves the category's listed screen names in order and drops names with no matching
        /// screen; the titleScreen is not included. Returns an empty array when the category or
        /// subcategory is not found.
        /// </summary>
        public Screen[] GetScreens(string category, string subcategory = null)
        {
            var cat = GetCategory(category, subcategory);
            if(cat == null)
            {
                return new Screen[0];
            }

            List<Screen> lsc = new List<Screen>();
            for(int i=0; i<cat.screens.Count; i++)
            {
                var s = GetScreen(cat.screens[i]);
                if(s != null)
                {
                    lsc.Add(s);
                }
            }
            return lsc.ToArray();
        }

        /// <summary>
        /// For a root category, optionally appends each subcategory's screens after its own, in
        /// subcategory order. For a subcategory, the root is found by reference and the lookup then
        /// goes by names, so of two same-named subcategories under one root, the first one's
        /// screens are returned. cat must be part of this database's tree.
        /// </summary>
        public Screen[] GetScreens(Category cat, bool includeAllSubcategoryScreens = false)
        {
            if(IsRootCategory(cat))
            {
                if(includeAllSubcategoryScreens)
                {
                    List<Screen> lsc = new List<Screen>();
                    lsc.AddRange(GetScreens(cat.name));
                    for(int i=0; i<cat.subcategories.Count; i++)
                    {
                        lsc.AddRange(GetScreens(cat.name, cat.subcategories[i].name));
                    }
                    return lsc.ToArray();
                }
                else
                {
                    return GetScreens(cat.name);
                }
            }
            else
            {
                return GetScreens(GetRootCategory(cat).name, cat.name);
            }
        }


        /// <summary>
        /// Splits screens by whether any root or subcategory references them, as title or as listed
        /// screen. Both flags give every screen and neither gives an empty array. The assigned-only
        /// result is in category walk order and contains a screen once per reference; the
        /// unassigned result keeps the stored order.
        /// </summary>
        public Screen[] GetScreens(bool assigned, bool unassigned)
        {
            if(assigned && unassigned)
            {
                return screens.ToArray();
            }
            else if(assigned || unassigned)
            {
                List<Screen> lsc = new List<Screen>();

                for(int i=0; i<categories.Count; i++)
                {
                    var cat = categories[i];

                    if(!string.IsNullOrEmpty(cat.titleScreen))
                    {
                        var s = GetScreen(cat.titleScreen);
                        if(s != null)
                        {
                            lsc.Add(s);
                        }
                    }

                    for(int j=0; j<cat.screens.Count; j++)
                    {
                        var s = GetScreen(cat.screens[j]);
                        if(s != null)
                        {
                            lsc.Add(s);
                        }
                    }

                    for(int j=0; j<cat.subcategories.Count; j++)
                    {
                        var subcat = cat.subcategories[j];

                        if(!string.IsNullOrEmpty(subcat.titleScreen))
                        {
                            var s = GetScreen(subcat.titleScreen);
                            if(s != null)
                            {
                                lsc.Add(s);
                            }
                        }

                        for(int k=0; k<subcat.screens.Count; k++)
                        {
                            var s = GetScreen(subcat.screens[k]);
                            if(s != null)
                            {
                                lsc.Add(s);
                            }
                        }
                    }
                }

                if(!unassigned)
                {
                    return lsc.ToArray();
                }
                else
                {
                    List<Screen> unas = new List<Screen>();

                    for(int i=0; i<screens.Count; i++)
                    {
                        var s = screens[i];
                        // Contains compares references here, which works because lsc holds the
                        // same Screen instances that are stored in screens.
                        if(!lsc.Contains(s))
                        {
                            unas.Add(s);
                        }
                    }
                    return unas.ToArray();
                }
            }
            else//No screens
            {
                return new Screen[0];
            }
        }

        /// <summary>
        /// True if any root or subcategory names this screen as its title screen; listed screens do
        /// not count.
        /// </summary>
        public bool IsTitleScreen(Screen screen)
        {
            for(int i=0; i<categories.Count; i++)
            {
                if(categories[i].titleScreen == screen.name)
                {
                    return true;
                }

                for(int j=0; j<categories[i].subcategories.Count; j++)
                {
                    if(categories[i].subcategories[j].titleScreen == screen.name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves one level up the tree. A subcategory's title screen goes to its root's title
        /// screen, or to the root's first listed screen when the root has no title. Any other
        /// screen goes to its own category's title screen if set, otherwise to the root's as above.
        /// A root's title screen, and a root screen whose category has no title, return null. The
        /// screen must be referenced by some category.
        /// </summary>
        public Screen GetScreenUp(Screen screen)
        {
            string screenName = screen.name;
            var scat = GetCategory(screen);

            if(scat.titleScreen == screenName)
            {
                if(!IsRootCategory(scat))
                {
                    var cat = GetRootCategory(scat);
                    if(!string.IsNullOrEmpty(cat.titleScreen))
                    {
                        return GetScreen(cat.titleScreen);
                    }
                    else if(cat.screens.Count > 0)
                    {
                        return GetScreen(cat.screens[0]);
                    }
                }
            }
            else
            {
                if(!string.IsNullOrEmpty(scat.titleScreen))
                {
                    return GetScreen(scat.titleScreen);
                }
                else if(!IsRootCategory(scat))
                {
                    var cat = GetRootCategory(scat);
                    if(!string.IsNullOrEmpty(cat.titleScreen))
                    {
                        return GetScreen(cat.titleScreen);
                    }
                    if(cat.screens.Count > 0)
                    {
                        return GetScreen(cat.screens[0]);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A title screen maps to its category URL; other screens append their own name. A screen
        /// 'Burn' listed in subcategory 'Orbits' of root 'Flight' gives 'Flight/Orbits/Burn', and
        /// the title screen of 'Orbits' gives 'Flight/Orbits'. The screen must be referenced by
        /// some category.
        /// </summary>
        public string GetScreenUrl(Screen screen)
        {
            var c = GetCategory(screen);
            if(c.titleScreen == screen.name)
            {
                return GetCategoryURL(c);
            }
            
            return GetCategoryURL(c)+"/"+screen.name;
        }
        
        /// <summary>
        /// For a new root name, creates the root, seeding the optional subcategory, and returns the
        /// root rather than that subcategory. For an existing root, adds and returns a new
        /// subcategory, or returns null if the subcategory already exists or none was given.
        /// </summary>
        public Category AddCategory(string name, string subcategory = null)
        {
            var cat = GetCategory(name);
            if(cat == null)
            {
                cat = new Category(name, subcategory);
                categories.Add(cat);
                return cat;
            }
            else if(!String.IsNullOrEmpty(subcategory))
            {
                for(int i=0; i<cat.subcategories.Count; i++)
                {
                    if(cat.subcategories[i].name == subcategory)
                    {
                        return null;
                    }
                }
                var subc = new Category(subcategory);
                cat.subcategories.Add(subc);
                return subc;
            }

            return null;
        }

        /// <summary>
        /// Finds the first root with that name; an empty subcategory argument returns the root
        /// itself, otherwise the first child with a matching name, or null.
        /// </summary>
        public Category GetCategory(string name, string subcategory = null)
        {
            Category cat = null;
            for(int i=0; i<categories.Count; i++)
            {
                if(categories[i].name == name)
                {
                    cat = categories[i];
                    break;
                }
            }
            if(cat != null)
            {
                if(string.IsNullOrEmpty(subcategory))
                {
                    return cat;
                }
                else
                {
                    for(int i=0; i<cat.subcategories.Count; i++)
                    {
                        if(cat.subcategories[i].name == subcategory)
                        {
                            return cat.subcategories[i];
                        }
                    }
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Finds the category that references the screen by name, checking each root's title and
        /// listed screens before that root's subcategories, root by root. The first reference wins,
        /// so a screen named in two places counts as belonging to the earlier one. Returns null for
        /// an unreferenced screen, and callers such as GetScreenNext and GetScreenUrl use the
        /// result directly.
        /// </summary>
        public Category GetCategory(Screen screen)
        {
            for(int i=0; i<categories.Count; i++)
            {
                if(categories[i].titleScreen == screen.name)
                {
                    return categories[i];
                }
                for(int j=0; j<categories[i].screens.Count; j++)
                {
                    if(categories[i].screens[j] == screen.name)
                    {
                        return categories[i];
                    }
                }
                for(int j=0; j<categories[i].subcategories.Count; j++)
                {
                    if(categories[i].subcategories[j].titleScreen == screen.name)
                    {
                        return categories[i].subcategories[j];
                    }
                    for(int k=0; k<categories[i].subcategories[j].screens.Count; k++)
                    {
                        if(categories[i].subcategories[j].screens[k] == screen.name)
                        {
                            return categories[i].subcategories[j];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the root at rootIndex, or its subcategory at subIndex when subIndex is not -1.
        /// Out-of-range or other negative indices return null instead of throwing, because the
        /// loops only match positions that exist.
        /// </summary>
        public Category GetCategory(int rootIndex, int subIndex = -1)
        {
            if(rootIndex == -1)
            {
                return null;
            }

            for(int i=0; i<categories.Count; i++)
            {
                if(i == rootIndex)
                {
                    if(subIndex == -1)
                    {
                        return categories[i];
                    }
                    for(int j=0; j<categories[i].subcategories.Count; j++)
                    {
                        if(j == subIndex)
                        {
                            return categories[i].subcategories[j];
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Moves a screen's name from its current category's list to the end of the list at the
        /// given indices; rootIndex -1 only unassigns it. A title screen is not in any screens
        /// list, so Remove finds nothing and its title reference stays in place. Reassigning to the
        /// same category moves the name to the end.
        /// </summary>
        public void SetCategory(Screen screen, int rootIndex, int subIndex)
        {
            var cat = GetCategory(screen);
            if(cat != null)
            {
                cat.screens.Remove(screen.name);
            }

            var nCat = GetCategory(rootIndex, subIndex);
            if(nCat != null)
            {
                nCat.screens.Add(screen.name);
            }
        }

        /// <summary>
        /// Returns 'Undefined' for null, a root's name for a root, and 'Root/Sub' for a
        /// subcategory.
        /// </summary>
        public string GetCategoryURL(Category cat)
        {
            if(cat == null)
            {
                return "Undefined";
            }

            if(IsRootCategory(cat))
            {
                return cat.name;
            }
            else
            {
                return GetRootCategory(cat).name+"/"+cat.name;
            }
        }

        public string GetCategoryURL(Screen screen)
        {
            return GetCategoryURL(GetCategory(screen));
        }

        /// <summary>
        /// Index in categories of the root that holds the screen, directly or through a
        /// subcategory; -1 if no category references it.
        /// </summary>
        public int GetRootCategoryIndex(Screen screen)
        {
            var cat = GetCategory(screen);
            if(cat == null)
            {
                return -1;
            }

            if(IsRootCategory(cat))
            {
                return categories.IndexOf(cat);
            }
            else
            {
                return categories.IndexOf(GetRootCategory(cat));
            }
        }

        /// <summary>
        /// Index within the root's subcategories, or -1 for a screen held by a root or by no
        /// category. Together with GetRootCategoryIndex this gives the index pair that SetCategory
        /// and GetCategory(int, int) take.
        /// </summary>
        public int GetSubcategoryIndex(Screen screen)
        {
            var cat = GetCategory(screen);
            if(cat == null)
            {
                return -1;
            }

            if(IsRootCategory(cat))
            {
                return -1;
            }
            else
            {
                return GetRootCategory(cat).subcategories.IndexOf(cat);
            }
        }

        public string[] GetRootCategoryNames()
        {
            List<string> rootNames = new List<string>();
            for(int i=0; i<categories.Count; i++)
            {
                rootNames.Add(categories[i].name);
            }
            return rootNames.ToArray();
        }

        /// <summary>
        /// Returns null, not an empty array, for a subcategory or for a category outside the tree.
        /// </summary>
        public string[] GetSubcategoryNames(Category rootCat)
        {
            if(!IsRootCategory(rootCat))
            {
                return null;
            }

            List<string> subNames = new List<string>();
            for(int i=0; i<rootCat.subcategories.Count; i++)
            {
                subNames.Add(rootCat.subcategories[i].name);
            }
            return subNames.ToArray();
        }

        /// <summary>
        /// Compares references, not names, so a separate Category object with a root's name is not
        /// treated as a root.
        /// </summary>
        public bool IsRootCategory(Category category)
        {
            for(int i=0; i<categories.Count; i++)
            {
                if(categories[i] == category)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks one level deep, the same depth the rest of the class walks.
        /// </summary>
        public bool IsSubcategory(Category category)
        {
            for(int i=0; i<categories.Count; i++)
            {
                for(int j=0; j<categories[i].subcategories.Count; j++)
                {
                    if(categories[i].subcategories[j] == category)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the parent of a subcategory, found by reference; null for a root or for a
        /// category outside the tree.
        /// </summary>
        public Category GetRootCategory(Category category)
        {
            for(int i=0; i<categories.Count; i++)
            {
                for(int j=0; j<categories[i].subcategories.Count; j++)
                {
                    if(categories[i].subcategories[j] == category)
                    {
                        return categories[i];
                    }
                }
            }
            return null;
        }
        
        
        /// <summary>
        /// Overlays another database onto this one by adding its Screen and Category objects
        /// themselves, so both databases then share them. A screen with a non-empty assetPath
        /// replaces a same-named screen and moves to the end of the list. A screen without one is a
        /// patch that only updates title and existing text. Screens and categories with new names
        /// are appended whole, including patch screens with no match. Existing categories go
        /// through MergeCategory.
        /// </summary>
        public void Merge(KSPediaDatabase merge, bool verbose = false)
        {
            foreach(var s in merge.screens)
            {
                var oldScreen = GetScreen(s.name);
                if(oldScreen != null)
                {
                    if(!string.IsNullOrEmpty(s.assetPath))//Original, not patch
                    {
                        if(verbose)
                        {
                            Debug.LogWarning("Database: Replacing screen '"+oldScreen.name+"'");
                        }
                        screens.Remove(oldScreen);
                        screens.Add(s);
                    }
                    else
                    {
                        if(verbose)
                        {
                            Debug.LogWarning("Database: Merging screen '"+oldScreen.name+"'");
                        }
                        MergeScreen(oldScreen, s, verbose);
                    }
                }
                else
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Adding screen '"+s.name+"'");
                    }
                    screens.Add(s);
                }
            }
            foreach(var c in merge.categories)
            {
                var oldCat = GetCategory(c.name);
                if(oldCat != null)
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Merging category '"+oldCat.name+"'");
                    }
                    MergeCategory(oldCat, c, verbose);
                }
                else
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Adding category '"+c.name+"'");
                    }
                    categories.Add(c);
                }
            }
        }

        /// <summary>
        /// Overrides the title only when the incoming one is non-empty, and text or tooltips only
        /// where the path already exists on the target and the new text is non-empty. Unknown paths
        /// are ignored, so a patch cannot add entries. Bundle, asset path and background stay
        /// unchanged.
        /// </summary>
        private void MergeScreen(Screen s, Screen mergeScreen, bool verbose = false)
        {
            if(!String.IsNullOrEmpty(mergeScreen.title))
            {
                if(verbose)
                {
                    Debug.LogWarning("Database: Screen '"+mergeScreen.name+"' overloading title with '"+mergeScreen.title+"'");
                }
                s.title = mergeScreen.title;
            }

            foreach(var t in mergeScreen.text)
            {
                var oldT = s.GetText(t.name);
                if(oldT != null && !string.IsNullOrEmpty(t.text))
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Screen '"+s.name+"' text '"+t.name+"' overloading with '"+t.text+"'");
                    }
                    oldT.text = t.text;
                }
            }

            foreach(var t in mergeScreen.tooltips)
            {
                var oldT = s.GetTooltip(t.name);
                if(oldT != null && !string.IsNullOrEmpty(t.text))
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Screen '"+s.name+"' tooltip '"+t.name+"' overloading with '"+t.text+"'");
                    }
                    oldT.text = t.text;
                }
            }
        }

        /// <summary>
        /// Updates the category title and subcategory titles, and appends subcategories with new
        /// names. Listed screens and titleScreen of the incoming category and its subcategories are
        /// not carried over.
        /// </summary>
        private void MergeCategory(Category c, Category mergeCat, bool verbose = false)
        {
            if(!String.IsNullOrEmpty(mergeCat.title))
            {
                if(verbose)
                {
                    Debug.LogWarning("Database: Category '"+mergeCat.name+"' replacing title with '"+mergeCat.title+"'");
                }
                c.title = mergeCat.title;
            }

            foreach(var s in mergeCat.subcategories)
            {
                // Looks up by mergeCat.name, which names the same root as c because Merge paired
                // them by name.
                var subc = GetCategory(mergeCat.name, s.name);
                if(subc != null)
                {
                    if(!String.IsNullOrEmpty(s.title))
                    {
                        if(verbose)
                        {
                            Debug.LogWarning("Database: Subcategory '"+mergeCat.name+"/"+s.name+"' replacing title with '"+s.title+"'");
                        }
                        subc.title = s.title;
                    }
                }
                else
                {
                    if(verbose)
                    {
                        Debug.LogWarning("Database: Category '"+mergeCat.name+"' adding '"+s.name+"' subcategory");
                    }
                    // Attaches the incoming subcategory object itself, so it is shared with the
                    // merged database.
                    c.subcategories.Add(s);
                }
            }
        }

        /// <summary>
        /// Steps forward through the two-level tree in pre-order: to a category's first
        /// subcategory, else to its next sibling, else to the root after its parent. For roots A
        /// with subcategories a1 and a2, then B: A goes to a1, a1 to a2, a2 to B, and B to null.
        /// </summary>
        public Category GetCategoryNext(Category category)
        {
            var c = category;

            if(c.subcategories.Count > 0)
            {
                return c.subcategories[0];
            }

            if(!IsRootCategory(c))
            {
                var root = GetRootCategory(c);
                int index = root.subcategories.IndexOf(c);
                if(index < root.subcategories.Count-1)
                {
                    return root.subcategories[index+1];
                }
                c = root;
            }

            int rootIndex = categories.IndexOf(c);
            if(rootIndex < categories.Count-1)
            {
                return categories[rootIndex+1];
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first screen in reading order: the title, else the first listed screen, else
        /// the first subcategory that yields one. The title and first listed names are used without
        /// fallback, so a name with no matching screen gives null even when later screens exist.
        /// </summary>
        public Screen GetScreenFirst(Category cat)
        {
            if(!string.IsNullOrEmpty(cat.titleScreen))
            {
                return GetScreen(cat.titleScreen);
            }
            else if(cat.screens.Count > 0)
            {
                return GetScreen(cat.screens[0]);
            }
            else if(cat.subcategories.Count > 0)
            {
                Screen sc = null;
                for(int i=0; i<cat.subcategories.Count; i++)
                {
                    sc = GetScreenFirst(cat.subcategories[i]);
                    if(sc != null)
                    {
                        break;
                    }
                }
                return sc;
            }
            return null;
        }

        /// <summary>
        /// Within a category the reading order is the title, then the listed screens; after the
        /// last one it walks GetCategoryNext until a category yields a first screen. Since
        /// GetCategoryNext enters subcategories first, a root's own screens come before its
        /// subcategories'. Returns null after the last screen.
        /// </summary>
        public Screen GetScreenNext(Screen screen)
        {
            string screenName = screen.name;
            var cat = GetCategory(screen);
            if(cat.titleScreen == screenName)
            {
                if(cat.screens.Count > 0)
                {
                    return GetScreen(cat.screens[0]);
                }
            }
            else
            {
                int index = cat.screens.IndexOf(screenName);
                if(index < cat.screens.Count-1)
                {
                    return GetScreen(cat.screens[index+1]);
                }
            }

            // The assignment in the loop condition advances cat each pass, so categories that
            // yield no screen are skipped.
            while((cat = GetCategoryNext(cat)) != null)
            {
                var sc = GetScreenFirst(cat);
                if(sc != null)
                {
                    return sc;
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors GetScreenNext: the previous listed screen, then the category's title, then
        /// earlier categories in reverse order. The screen must be referenced by some category.
        /// </summary>
        public Screen GetScreenPrevious(Screen screen)
        {
            string screenName = screen.name;
            var cat = GetCategory(screen);
            // A title screen is not in its own screens list, so IndexOf gives -1, both branches
            // are skipped and the search moves to earlier categories.
            int index = cat.screens.IndexOf(screenName);
            if(index > 0)
            {
                return GetScreen(cat.screens[index-1]);
            }
            else if(index == 0 && !string.IsNullOrEmpty(cat.titleScreen))
            {
                return GetScreen(cat.titleScreen);
            }

            if(!IsRootCategory(cat))
            {
                var root = GetRootCategory(cat);
                int subIndex = root.subcategories.IndexOf(cat);
                // The first subcategory steps back to its root's title screen when the root has
                // one and no listed screens; else the loop below reaches the root.
                if(subIndex == 0 && root.screens.Count == 0 && !string.IsNullOrEmpty(root.titleScreen))
                {
                    return GetScreen(root.titleScreen);
                }
            }

            while((cat = GetCategoryPrevious(cat)) != null)
            {
                // A root with subcategories is reached only from its first one, so only its own
                // screens come before: the last listed one, else its title.
                var sc = cat.subcategories.Count == 0 ? GetScreenLast(cat) :
                    cat.screens.Count > 0 ? GetScreen(cat.screens[cat.screens.Count-1]) : GetScreen(cat.titleScreen);
                if(sc != null)
                {
                    return sc;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the last screen in reading order: subcategories are searched from the end first,
        /// then the category's own last listed screen, then its title. For root A with title tA,
        /// screen list [a] and subcategory S with [s1, s2], the result is s2; with S empty it is a;
        /// with both empty it is tA.
        /// </summary>
        public Screen GetScreenLast(Category cat)
        {
            if(cat.subcategories.Count > 0)
            {
                Screen sc = null;
                for(int i=cat.subcategories.Count-1; i>=0; --i)
                {
                    sc = GetScreenLast(cat.subcategories[i]);
                    if(sc != null)
                    {
                        return sc;
                    }
                }
            }
            if(cat.screens.Count > 0)
            {
                return GetScreen(cat.screens[cat.screens.Count-1]);
            }
            else if(!string.IsNullOrEmpty(cat.titleScreen))
            {
                return GetScreen(cat.titleScreen);
            }
            return null;
        }

        /// <summary>
        /// Steps backward through the tree: a subcategory goes to its previous sibling, or to its
        /// root if it is the first; a root goes to the previous root's last subcategory, or to that
        /// root when it has none. For A with subcategories a1 and a2, then B: B goes to a2, a2 to
        /// a1, a1 to A, and A to null.
        /// </summary>
        public Category GetCategoryPrevious(Category category)
        {
            var c = category;
            if(!IsRootCategory(c))
            {
                var root = GetRootCategory(c);
                int index = root.subcategories.IndexOf(c);
                if(index > 0)
                {
                    return root.subcategories[index-1];
                }
                else return root;
            }

            int rootIndex = categories.IndexOf(c);
            if(rootIndex > 0)
            {
                var cat = categories[rootIndex-1];
                if(cat.subcategories.Count > 0)
                {
                    return cat.subcategories[cat.subcategories.Count-1];
                }
                return cat;
            }

            return null;
        }
    }
}
