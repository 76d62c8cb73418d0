/*
 * Loads string resources once, at construction, from XML resource files in the Resources folder,
 * grouped by language code. It also lists the formatting cultures that have a CLDR data folder
 * under wwwroot. For each base file named like name.lang.ext, it reads the base file, then a
 * "_custom" file, then a theme-specific file, with later files overriding earlier keys. The result
 * is merged into a concurrent dictionary keyed by language code. UI cultures are derived lazily
 * from those keys on first access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Models.Settings;

namespace obsaLin.ITSMPortal.Localization
{
  public class ResourceReader : IResourceReader
  {

    /// <summary>
    /// Maps a language code such as "de" or "en-US" to a key-to-text table; several base files with
    /// the same code share one table.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> availibleLanguages = new ConcurrentDictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Null until AvailibleUICulture is first read.
    /// </summary>
    private CultureInfo[] availibleUICulture;
    /// <summary>
    /// Stays null when the CLDR folder does not exist.
    /// </summary>
    private CultureInfo[] availibleCultures;


    public ResourceReader(IHostingEnvironment hostingEnvironment, IOptions<ITSMPortalSettings> itsmPortalSettings)
    {
      this.ReadResources(hostingEnvironment, itsmPortalSettings);
      this.ReadCultures(hostingEnvironment, itsmPortalSettings);
    }

    private void ReadResources(IHostingEnvironment hostingEnvironment, IOptions<ITSMPortalSettings> itsmPortalSettings)
    {
      using (var t = new Tracer())
      {
        // "Strings.de.resx" gives name "Strings", lang "de" and ext "resx", and
        // "Strings.en-US.resx" uses the second alternative. Because the name part allows only
        // letters and dots, underscore files such as "Strings_custom.de.resx" do not match and are
        // read only as overrides.
        var regExResourceOOB = new Regex(@"^(?'resourceName'[a-zA-Z\.]+)\.+(?'lang'\w{2}|\w{2}-\w+?)\.(?'ext'\w+?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        var path = DotNetExtensions.MapRootPath(hostingEnvironment, "Resources");
        t.WriteTrace(LogTraceLevel.Debug, "Read resources from '{0}'", path);
        var di = new DirectoryInfo(path);

        if (!di.Exists)
        {
          // Without the folder the dictionary stays empty, so no UI cultures are offered.
          return;
        }

        var availibleResources = di.EnumerateFiles().Where(fi => regExResourceOOB.IsMatch(fi.Name));
        t.WriteTrace(LogTraceLevel.Debug, "Resources files found: {0}", availibleResources.Count());
        // foreach consumes the parallel query's merged output, so the loop body itself runs on the
        // calling thread one file at a time.
        foreach (var fi in availibleResources.AsParallel())
        {
          var name = fi.Name;
          t.WriteTrace(LogTraceLevel.Info, "Try to handle resource with file name '{0}' and extension '{1}'", name, fi.Extension);
          if (fi.Extension.Length > 0)
          {
            // Example: "Strings.de.resx" minus ".resx" becomes "Strings.de".
            name = name.Substring(0, name.Length - fi.Extension.Length);
          }

          t.WriteTrace(LogTraceLevel.Debug, "Resource name: '{0}'", name);
          if (name.LastIndexOf('.') >= name.Length)
          {
            t.WriteTrace(LogTraceLevel.Warn, "Unable to find language code in '{0}'", name);
          }
          // Takes the text after the last dot: "Strings.de" gives "de" and "Strings.en-US" gives
          // "en-US".
          var langCode = name.Substring(name.LastIndexOf('.') + 1);
          t.WriteTrace(LogTraceLevel.Debug, "Resource language code: '{0}'", langCode);
          name = name.Substring(0, name.Length - langCode.Length - 1); // nur noch der Ressourcen Name
          t.WriteTrace(LogTraceLevel.Debug, "Resource Name: '{0}'", name);

          var newResources = new Dictionary<string, string>();

          // Order matters because each file overwrites keys from the ones before it. With theme
          // "Dark" the files are "Strings.de.resx", "Strings_custom.de.resx" and
          // "Strings_Dark.de.resx".
          var filesToHandle = new[] {
            fi.Name,
            name + "_custom." + langCode + fi.Extension,
            String.Format("{0}_{1}.{2}{3}", name, itsmPortalSettings.Value.ThemeName, langCode, fi.Extension)
          };

          foreach (var resFileName in filesToHandle)
          {
            var xFi = new FileInfo(Path.Combine(di.FullName, resFileName));
            // Missing override files are skipped without a trace.
            if (xFi.Exists)
            {
              XDocument doc = null;
              using (var s = xFi.OpenRead())
              {
                try
                {
                  doc = XDocument.Load(s);
                }
                catch (Exception ex)
                {
                  t.WriteExceptionTrace(ex, "Unable to read resources from file {0}", xFi.FullName);
                  // Rethrowing means a malformed file stops the reader's constructor, so no
                  // resources are loaded at all.
                  throw;
                }

              }

              // Each root/data element supplies its key from the name attribute and its text from
              // the value child element.
              var resData = doc.XPathSelectElements("/root/data");
              foreach (var ele in resData)
              {
                var key = ele.Attribute(XName.Get("name")).Value;
                if (newResources.ContainsKey(key))
                {
                  newResources[key] = ele.Element("value").Value;
                }
                else
                {
                  newResources.Add(key, ele.Element("value").Value);
                }
              }
            }
          }




          // A second base file for the same language, such as "Errors.de.resx" after
          // "Strings.de.resx", is merged key by key into the existing table; on equal keys the
          // file processed later wins.
          if (availibleLanguages.ContainsKey(langCode))
          {
            t.WriteTrace(LogTraceLevel.Info, "Language code already added: '{0}'", langCode);
            var oldResources = availibleLanguages[langCode];
            foreach (var newResKey in newResources.Keys)
            {
              oldResources.AddOrUpdate(newResKey, newResources[newResKey]);

            }
          }
          else if (!availibleLanguages.TryAdd(langCode, newResources))
          {
            t.WriteTrace(LogTraceLevel.Warn, "Unable to insert resource for language '{0}'", langCode);
          }
        }
      }
    }

    private void ReadCultures(IHostingEnvironment hostingEnvironment, IOptions<ITSMPortalSettings> itsmPortalSettings)
    {
      using (var t = new Tracer())
      {
        // Each subfolder name, such as "de" or "en-GB", becomes a CultureInfo; a name that is not
        // a valid culture makes the CultureInfo constructor throw.
        var path = DotNetExtensions.MapRootPath(hostingEnvironment, @"wwwroot/lib/external/globalize/cldrdata/main");
        var directory = new DirectoryInfo(path);

        if (directory.Exists)
        {
          this.availibleCultures = directory.GetDirectories().Select(di => new CultureInfo(di.Name)).ToArray();
        }
      }
    }



    /// <summary>
    /// Returns the live dictionary, not a copy.
    /// </summary>
    public ConcurrentDictionary<string, Dictionary<string, string>> AvailibleLanguages
    {
      get
      {
        return this.availibleLanguages;
      }
    }

    public CultureInfo[] AvailibleUICulture
    {
      get
      {

        // Computed once and cached; every language key already exists by then, because the
        // constructor loads all files.
        if (this.availibleUICulture == null)
        {
          this.availibleUICulture = this.availibleLanguages.Keys.
            Select(langKey => new CultureInfo(langKey)).
            ToArray();
        }

        return this.availibleUICulture;
      }
    }

    public CultureInfo[] AvailibleCulture
    {
      get
      {
        return this.availibleCultures;
      }
    }
  }
}
