using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Page metadata about a file being downloaded.
/// Pages are byte ranges such that the pieces can be concatenated together
/// once each of them has been loaded.
/// </summary>
public class PageIndex : ArchiveFileFilter
{
    // =============================================
    // Sub-Classes
    // =============================================

    /// <summary>
    /// Piece of paged data
    /// </summary>
    public class PageRange
    {
        // =============================================
        // Fields
        // =============================================

        // Fields: Progress
        public bool Loaded = false;

        // Fields: Properties
        public long Start = -1; // The index of the first byte, so the start
        public long Count = -1; // How long the page is in bytes, so the size

        // =============================================
        // Constructors
        // =============================================

        public PageRange(long _start, long _count)
        {
            Start = _start;
            Count = _count;
        }

        private PageRange() { }

        // =============================================
        // XML
        // =============================================

        /// <summary>
        /// Returns a string of the PageRange instance, containing XML.
        /// </summary>
        /// <returns></returns>
        public string DescribeFields()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat(StringTable.a(53970), StringTable.a(53972));
            builder.AppendFormat(StringTable.a(53978), StringTable.a(53963), Start);
            builder.AppendFormat(StringTable.a(53978), StringTable.a(53961), Count);
            builder.AppendFormat(StringTable.a(53978), StringTable.a(53967), Loaded);
            builder.AppendFormat(StringTable.a(53965), StringTable.a(53972));

            return builder.ToString();
        }

        /// <summary>
        /// Loads a page from the given XML node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static PageRange FromXml(XmlNode node)
        {
            return new PageRange()
            {
                Start = Int64.Parse(node[StringTable.a(54006)].InnerText),
                Count = Int64.Parse(node[StringTable.a(54004)].InnerText),
                Loaded = Boolean.Parse(node[StringTable.a(54010)].InnerText)
            };
        }

        /// <summary>
        /// Returns a string representing this object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format(StringTable.a(54008), Start, Count, Loaded);
        }
    }

    // =============================================
    // Fields
    // =============================================

    private long _expectedLength;
    private string _path;
    private string _filename;

    // =============================================
    // Properties
    // =============================================

    // Properties: Getters
    public long ExpectedLength
    {
        get
        {
            return _expectedLength;
        }
        private set
        {
            _expectedLength = value;
        }
    }

    // Properties: Read-only
    /// <summary>
    /// Returns the full filename, including the filepath where the page info is stored
    /// </summary>
    private string pathFull
    {
        get
        {
            return PathHelper.CombinePaths(_path, _filename + StringTable.a(53688));
        }
    }

    /// <summary>
    /// Returns an array of all the pages of this file.
    /// </summary>
    public PageRange[] Pages
    {
        get
        {
            // The array is a copy made under the lock, so callers can iterate it while pages are
            // added. Its elements are the same PageRange objects the index holds.
            lock (objPages)
            {
                return pages.ToArray();
            }
        }
    }

    /// <summary>
    /// Public getter for the entries added to this index.
    /// </summary>
    public PatchOperation[] Entries
    {
        get
        {
            lock (objPages)
            {
                return entries.ToArray();
            }
        }
    }

    private object objPages = new object();
    private List<PageRange> pages = new List<PageRange>();

    /// <summary>
    /// Operations added to this index
    /// </summary>
    private List<PatchOperation> entries = new List<PatchOperation>();

    // =============================================
    // Constructors
    // =============================================

    public PageIndex(string path, string filename, long expectedLength)
    {
        // Construct the variables
        _path = path;
        // Both the metadata file name and every page file name are built from this hash, not from
        // the given file name.
        _filename = StringTools.Hashing.ComputeHash(filename);
        this.ExpectedLength = expectedLength;

        // A missing or unreadable metadata file is not fatal. The failure is logged and the index
        // starts with no pages.
        try
        {
            // Load the file from the path, using the name.
            if (PathHelper.FileExists(pathFull))
            {
                // Load the file
                this.LoadXmlFile();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Warning(StringTable.a(53667) + ex.ToString());
        }
    }

    // =============================================
    // Getters: Page paths
    // =============================================

    public string ReadRange(ByteRange range)
    {
        return GetPagePath(range.RangeStart, range.RangeLength);
    }

    public string ReadPage(PageRange page)
    {
        return GetPagePath(page.Start, page.Count);
    }

    private string GetPagePath(long _start, long _count)
    {
        // The name carries the first and last byte of the page. For example, start 1000 with count
        // 500 gives last byte 1499.
        return PathHelper.CombinePaths(_path, string.Format(StringTable.a(53626), _filename, _start, _start + _count - 1));
    }

    // =============================================
    // Getters: Page completion
    // =============================================

    public bool IsComplete
    {
        get
        {
            // With no pages, total stays 0 and complete stays true, so an empty index counts as
            // complete only when ExpectedLength is 0.
            long total = 0;
            bool complete = true;

            lock (objPages)
            {
                // Go thru all my pages
                foreach (PageRange page in pages)
                {
                    // One page that is not loaded makes the result false for good.
                    complete &= page.Loaded;
                    total += page.Count;
                }
            }

            // Only the sum of the page sizes is checked against the expected length. For example,
            // two loaded pages of 500 bytes complete a 1000-byte file.
            return complete && (this.ExpectedLength == total);
        }
    }

    public bool ContainsEntry(PatchOperation entry)
    {
        return ContainsRange(entry.Current.RangeStart, entry.Current.RangeLength);
    }

    public bool ContainsRange(long _start, long _count)
    {
        PageRange page = FindPage(_start, _count);
        return page != null;
    }

    public bool IsLoaded(PatchOperation entry)
    {
        PageRange page = FindPage(entry.Current.RangeStart, entry.Current.RangeLength);

        if (page == null)
        {
            return false;
        }

        return page.Loaded;
    }

    // =============================================
    // Setters: Pages and Entries
    // =============================================

    /// <summary>
    /// Adds an operation and its page to this metadata, unless it is already there
    /// </summary>
    /// <param name="entry"></param>
    public void AddEntry(PatchOperation entry)
    {
        lock (objPages)
        {
            if (this.ContainsEntry(entry))
            {
                return;
            }

            // The page gets its start and size from the entry's Current range. Entries whose range
            // is already present are dropped by the check above, made under the same lock.
            pages.Add(new PageRange(entry.Current.RangeStart, entry.Current.RangeLength));
            entries.Add(entry);
        }

        // Resave the file changes
        SaveXmlFile();
    }

    /// <summary>
    /// Marks the page with the given start and length as loaded
    /// </summary>
    /// <param name="_start"></param>
    /// <param name="_count"></param>
    public void MarkPageLoaded(long _start, long _count)
    {
        // A call whose start or count does not exactly match a stored page is logged and ignored,
        // and nothing is saved.
        PageRange page = FindPage(_start, _count);
        if (page == null)
        {
            AppLogger.Instance.Warning(string.Format(StringTable.a(53613), _start, _count));
            return;
        }

        page.Loaded = true;

        // Resave the file changes
        SaveXmlFile();
    }

    /// <summary>
    /// Queues every page file and the metadata file for removal, and forgets the pages
    /// </summary>
    public void Clear()
    {
        lock (objPages)
        {
            foreach (PageRange page in pages)
            {
                // Page files are queued for removal rather than deleted here. Each path is built
                // before the page list is emptied, because ReadPage needs the page.
                PendingFileQueue.Enqueue(this.ReadPage(page));
            }

            pages.Clear();

            // The metadata file is queued along with the pages. The entry list is left as it is.
            PendingFileQueue.Enqueue(pathFull);
        }
    }

    // =============================================
    // Finding
    // =============================================
    private PageRange FindPage(long _start, long _count)
    {
        // Locking the page list...
        lock (objPages)
        {
            // A page matches only when both start and count are equal. A page with the same start
            // but a different size is not found.
            foreach (PageRange page in pages)
            {
                if ((page.Start == _start) && (page.Count == _count))
                {
                    return page;
                }
            }
        }

        return null;
    }

    // =============================================
    // XML
    // =============================================

    /// <summary>
    /// Loads the XML file using the _path and _filename
    /// </summary>
    private void LoadXmlFile()
    {
        lock (objPages)
        {
            XmlDocument docMetaFile = new XmlDocument();
            // With no resolver, the loader does not fetch external resources the metadata file
            // refers to.
            docMetaFile.XmlResolver = null;
            docMetaFile.Load(pathFull);

            // Every child of the root element is read as one page. A node missing a field, or
            // holding text that does not parse, throws, and the constructor logs that.
            foreach (XmlNode nodePage in docMetaFile.DocumentElement.ChildNodes)
            {
                // Add a new page to the file
                pages.Add(PageRange.FromXml(nodePage));
            }
        }
    }

    private void SaveXmlFile()
    {
        // Holding the lock while the file is written means two saves never write the same file at
        // once.
        lock (objPages)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(StringTable.a(53547));

            // Add the page nodes
            foreach (PageRange page in this.pages)
            {
                builder.Append(page.DescribeFields());
            }

            builder.Append(StringTable.a(53551));

            string directory = PathHelper.GetParentDirectory(pathFull);
            if (!PathHelper.DirectoryExists(directory))
            {
                PathHelper.EnsureDirectoryTree(directory);
            }

            // Put the filestream into a using statement so it's closed when it's done
            using (FileStream fs = PathHelper.OpenWriteStream(pathFull))
            {
                // Create the encoder, translate the string to bytes
                UTF8Encoding encoding = new UTF8Encoding();
                string encodedFinalXMLString = builder.ToString();

                // Setting the length to the new byte count makes the file end exactly where the
                // new XML ends, even when an earlier save was longer.
                fs.SetLength(encoding.GetByteCount(encodedFinalXMLString));

                // Write to the disk
                fs.Write(encoding.GetBytes(encodedFinalXMLString), 0, encoding.GetByteCount(encodedFinalXMLString));
            }
        }
    }
}
