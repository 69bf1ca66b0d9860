/*
 * Data holders for the update check, whose lists are always built with the item type shown here.
 * urlFiles and LocalFiles each carry either an error in Message or, when Message is empty, a
 * Details list. FilesAttributes returns the result of one request for a file's headers, and
 * NewFiles names a file queued for download.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace UpdateService.Models
{
  public class urlFiles
  {
    public string Message { get; set; }
    public List<Models.urlFilesData> Details { get; set; }
  }

  public class urlFilesData
  {
    public string Type { get; set; }
    public string NameFile { get; set; }
    public DateTime LastModified { get; set; }
    /// <summary>
    /// Text, because it is copied as is from a listing cell such as "12K", or from an int turned
    /// into a string.
    /// </summary>
    public string Size { get; set; }
  }

  public class LocalFiles
  {
    public string Message { get; set; }
    public List<Models.LocalFilesData> Details { get; set; }
  }

  public class LocalFilesData
  {
    public string Type { get; set; }
    public string NameFile { get; set; }
    public DateTime LastModified { get; set; }
    /// <summary>
    /// Byte length of the file, narrowed from long with Convert.ToInt32.
    /// </summary>
    public int Size { get; set; }
  }

  public class FilesAttributes
  {
    public string Message { get; set; }
    public DateTime LastModified { get; set; }
    public int Size { get; set; }
  }

  public class NewFiles
  {
    public string NameFile { get; set; }
  }
}
