/*
 * Derives the per-user storage folders from the running assembly's name, and holds the field names
 * that search index documents use.
 */
using System;
using System.IO;
using System.Reflection;

namespace Winify
{
  public static class Constants
  {
    public static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

    /// <summary>
    /// Recomputed on every read, under local application data; SearchIndexDirectory nests one level
    /// further, as &lt;local app data&gt;/&lt;assembly name&gt;/Index.
    /// </summary>
    public static string UserApplicationDirectory =>
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AssemblyName);

    public static string SearchIndexDirectory => Path.Combine(UserApplicationDirectory, "Index");

    /// <summary>
    /// The search index's field names; SearchEngine checks an existing index against all of them.
    /// </summary>
    public static class FIELDS
    {
      public const string DATA = "data";
      public const string SERVER = "server";
      public const string APPLICATION = "application";
      public const string MESSAGE = "message";
      public const string DATE = "date";
      public const string ID = "id";
    }
  }
}
