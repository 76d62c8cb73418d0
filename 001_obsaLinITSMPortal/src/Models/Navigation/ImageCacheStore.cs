/*
 * Keeps Base64 copies of management pack images and, for each view or folder, the list of image
 * IDs it references, so image data can be looked up by element and image category. The constructor
 * starts a background fill. It reads two JSON files and queries the management group for views and
 * folders: all of them, or only those changed since the element file was last written. It then
 * records their images and writes both files back. Lookups go through CheckAndGetList, which
 * rebuilds an element's entry when it is missing or older than the element's LastModified. Refresh
 * and reset clear memory and fill again; reset also deletes the files first, so the fill loads
 * everything.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.CacheManagement;
using obsaLin.ITSMPortal.Helpers.dotnet;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public class ImageCacheStore : IImageCacheStore, ICacheManagable
    {
        private EmgConnectionManager _emgConnectionManager;
        /// <summary>
        /// True when no loader has registered as unfinished; this also holds while the dictionary
        /// is still empty, before either loader has started.
        /// </summary>
        public bool IsCacheReady { get { return _complititionDic.Values.Where(d => d == false).Count() == 0; } }

        /// <summary>
        /// Image ID to cached image; concurrent because both loaders add to it while lookups read
        /// it.
        /// </summary>
        private ConcurrentDictionary<Guid, MPElementImageData> _imageCacheDic = new ConcurrentDictionary<Guid, MPElementImageData>();
        /// <summary>
        /// Element ID to its image ID list; a plain dictionary, so lookups and inserts in
        /// SaveImageData lock on it.
        /// </summary>
        private Dictionary<Guid, MPElementImageDataList> _mpElementImageCacheDic = new Dictionary<Guid, MPElementImageDataList>();
        /// <summary>
        /// One entry per element type loaded (views, folders): false while loading or after a
        /// failure or cancellation, true once every element of that type was processed.
        /// </summary>
        private Dictionary<Type, bool> _complititionDic = new Dictionary<Type, bool>();
        /// <summary>
        /// Replaced in the constructor by paths resolved through the hosting environment.
        /// </summary>
        private string mpElementImageCachePath = HostingEnvironment.MapPath("~/App_Data/cache/mpElementImageCache.json");
        private string mpImageCachePath = HostingEnvironment.MapPath("~/App_Data/cache/mpImageCache.json");
        /// <summary>
        /// Enums as names and dates as ISO 8601 text; the same settings are used for reading and
        /// writing, so the files round-trip.
        /// </summary>
        private JsonSerializerSettings jsonSerializeSettings = new JsonSerializerSettings() { Converters = new List<JsonConverter>() { new StringEnumConverter(), new IsoDateTimeConverter(), new KeyValuePairConverter() } };


        public ImageCacheStore(EmgConnectionManager emgConnectionManager, IHostingEnvironment env)
        {
            using (Tracer trace = new Tracer())
            {
                _emgConnectionManager = emgConnectionManager;
                this.mpElementImageCachePath = env.MapWwwRootPath(@"App_Data\cache\mpElementImageCache.json");
                this.mpImageCachePath = env.MapWwwRootPath(@"App_Data\cache\mpImageCache.json");

                // Not awaited: the constructor returns while the fill runs on a worker thread, and
                // IsCacheReady and GetCacheState report its progress.
                this.FillCache();
            }
        }

        private Task<bool> FillCache()
        {
            using (Tracer trace = new Tracer())
            {
                // The connection is obtained on the calling thread before the work is queued, and
                // both loaders share it.
                EnterpriseManagementGroup mg = _emgConnectionManager.Connect(null);
                // The default token is never cancelled, so the cancellation check in
                // LoadMPElementImages does not stop a fill started here.
                CancellationToken token = default(CancellationToken);
                return Task.Run(() =>
                {
                    try
                    {
                        DateTime? lastModifiedDate = null;

                        // A missing or unreadable image file leaves an empty dictionary, so all
                        // views and folders are loaded again.
                        DateTime? imageFileDate = this.ReadCacheFile<ConcurrentDictionary<Guid, MPElementImageData>>(mpImageCachePath, out _imageCacheDic);

                        // Only the element file's last write time drives the incremental query; if
                        // either file is missing, all views and folders are loaded.
                        lastModifiedDate = this.ReadCacheFile<Dictionary<Guid, MPElementImageDataList>>(mpElementImageCachePath, out _mpElementImageCacheDic);
                        if (imageFileDate == null)
                        {
                            lastModifiedDate = null;
                        }

                        List<Task<CancellationToken>> taskList = new List<Task<CancellationToken>>();

                        Func<CancellationToken> loadMPViews = () =>
                        {
                            IList<ManagementPackView> mpViewList = null;

                            if (lastModifiedDate != null)
                            {
                                // Incremental query: only views changed after the element file's
                                // UTC last write time, formatted with en-US culture. Unchanged
                                // elements keep the entries just read from disk.
                                mpViewList = mg.Presentation.GetViews(new ManagementPackViewCriteria(string.Format("LastModified > '{0}'", lastModifiedDate.Value.ToString(new CultureInfo("en-US")))));
                            }
                            else
                            {
                                mpViewList = mg.Presentation.GetViews();
                            }

                            return LoadMPElementImages(token, mpViewList);
                        };
                        Func<CancellationToken> loadFolders = () =>
                        {
                            IList<ManagementPackFolder> mpFolderList = null;
                            

                            if (lastModifiedDate != null)
                            {
                                // Same incremental rule as for views, applied to folders.
                                mpFolderList = mg.Presentation.GetFolders(new ManagementPackFolderCriteria(string.Format("LastModified > '{0}'", lastModifiedDate.Value.ToString(new CultureInfo("en-US")))));
                            }
                            else
                            {
                                mpFolderList = mg.Presentation.GetFolders();
                            }

                            return LoadMPElementImages(token, mpFolderList);
                        };

                        // Views and folders load in parallel; each loader registers its own type
                        // in _complititionDic, and both write to the shared dictionaries.
                        taskList.Add(Task.Factory.StartNew(loadMPViews));
                        taskList.Add(Task.Factory.StartNew(loadFolders));

                        Task[] tasks = taskList.ToArray();

                        // A loader that throws faults its task, and WaitAll then raises an
                        // AggregateException, caught below, so the files are written only after
                        // both loaders succeed.
                        Task.WaitAll(tasks, token);

                        // Whole dictionaries are written, including entries read from disk that
                        // the incremental query did not touch.
                        WriteCacheFile(mpElementImageCachePath, _mpElementImageCacheDic);
                        WriteCacheFile(mpImageCachePath, _imageCacheDic);

                        return true;
                    }
                    catch (AggregateException ae)
                    {
                        // Each inner exception is the wrapped "Unable to fill cache" exception
                        // from a loader; only its message is logged.
                        foreach (var e in ae.InnerExceptions)
                        {
                            trace.WriteTrace(LogTraceLevel.Fatal, "Unable to create cache: {0}", e.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.WriteTrace(LogTraceLevel.Fatal, "Unable to create cache: {0}", ex.Message);
                    }

                    // False is the task result on any failure, and the cache files are left as
                    // they were.
                    return false;
                });
            }
        }

        /// <summary>
        /// Runs workItem as an ASP.NET background job; when the hosting environment throws
        /// InvalidOperationException, it runs synchronously on the caller with a default token
        /// instead.
        /// </summary>
        public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
        {
            try
            {
                HostingEnvironment.QueueBackgroundWorkItem(workItem);
            }
            catch (InvalidOperationException)
            {
                workItem.Invoke(default(CancellationToken));
            }
        }

        private void WriteCacheFile(string path, object cacheObject)
        {
            using (Tracer trace = new Tracer(path))
            {
                try
                {
                    // Serialized fully before the file is opened, so a serialization error leaves
                    // the old file intact.
                    string jsonStr = JsonConvert.SerializeObject(cacheObject, this.jsonSerializeSettings);

                    using (TextWriter tw = new StreamWriter(path, false, System.Text.Encoding.UTF8))
                    {
                        tw.Write(jsonStr);
                        tw.Close();
                    }

                    return;
                }
                catch (Exception ex)
                {
                    // Write failures are only logged, not rethrown, so FillCache still reports
                    // success.
                    trace.WriteTrace(LogTraceLevel.Fatal, "Unable to save cache: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the file's UTC last write time when the file exists and deserializes to a
        /// non-null object; otherwise cacheObject is a new empty T and the result is null. Example:
        /// a file containing only null yields an empty dictionary and null, which makes FillCache
        /// load all elements.
        /// </summary>
        private DateTime? ReadCacheFile<T>(string path, out T cacheObject) where T: new()
        {
            using (Tracer trace = new Tracer(path))
            {
                try
                {


                    FileInfo file = new FileInfo(path);

                    if (file.Exists)
                    {
                        using (StreamReader reader = file.OpenText())
                        {
                            cacheObject = JsonConvert.DeserializeObject<T>(reader.ReadToEnd(), this.jsonSerializeSettings);

                            reader.Close();
                            if (cacheObject != null)
                            {
                                return file.LastWriteTimeUtc;
                            }
                        }
                    }
                   
                }
                catch (Exception ex)
                {
                    trace.WriteTrace(LogTraceLevel.Error, "Unable to read cache file: {0}", ex.Message);
                }
                cacheObject = new T();
                return null;
            }
        }

        /// <summary>
        /// Loads images for every element in the list. The type is registered before the loop, so
        /// it stays false if processing stops early. A failing element is wrapped with its type and
        /// name, logged here and rethrown, which faults the calling task. The token is returned as
        /// the task result.
        /// </summary>
        private CancellationToken LoadMPElementImages<T>(CancellationToken ct, IList<T> elementsList) where T: ManagementPackElement
        {
            using (Tracer trace = new Tracer(typeof(T).Name))
            {
                lock (_complititionDic)
                {
                    // Add throws if the type is already present, so the dictionary must be cleared
                    // before another fill; RefreshCache and ResetCache do so.
                    this._complititionDic.Add(typeof(T), false);
                }

                try
                {
                    foreach (T item in elementsList.AsParallel())
                    {
                        try
                        {

                            if (trace.TraceLevel >= LogTraceLevel.Verbose)
                            {
                                trace.WriteTrace(LogTraceLevel.Info, "Process {0}: {1} ({2})", item.GetType().Name, item.Name, item.Id);
                            }

                            if (ct.IsCancellationRequested)
                            {
                                // Returning here leaves the type marked false, so IsCacheReady
                                // stays false.
                                return ct;
                            }

                            this.SaveImageData(item);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("Unable to process {0} {1}", item.GetType().Name, item.Name), ex);
                        }
                    }
                    // Set only after the loop completes without exception or cancellation.
                    this._complititionDic[typeof(T)] = true;
                }
                catch (Exception ex)
                {
                    trace.WriteTrace(LogTraceLevel.Fatal, "Unable to fill cache for {0}", typeof(T).Name);
                    throw new Exception(string.Format("Unable to fill cache for {0}", typeof(T).Name), ex);
                }

                return ct;
            }
        }

        /// <summary>
        /// Rebuilds the element's image list from scratch. The entry is created if missing, its
        /// list is cleared and its timestamp set to the element's LastModified. Then each
        /// referenced image is added to the image cache and its ID appended. Example: an element
        /// referencing images A and B ends with ImageIds [A, B], and both images are in
        /// _imageCacheDic.
        /// </summary>
        private void SaveImageData(ManagementPackElement element)
        {
            using (Tracer trace = new Tracer(element.Id))
            {
                ManagementPackImage image = null;
                MPElementImageDataList entry;

                // The lock covers only the lookup and insertion; the entry itself is updated
                // outside it.
                lock (_mpElementImageCacheDic)
                {
                    if (!_mpElementImageCacheDic.ContainsKey(element.Id))
                    {
                        trace.WriteTrace(LogTraceLevel.Debug, "{0}: Image Data not exist", element.Id);
                        _mpElementImageCacheDic.Add(element.Id, new MPElementImageDataList());
                    }
                    entry = _mpElementImageCacheDic[element.Id];
                }
                entry.ImageIds.Clear();
                entry.CachedLastModified = element.LastModified;

                foreach (ManagementPackImageReference imageReference in element.GetImageReferences())
                {
                    image = imageReference.ImageID.GetElement();
                    trace.WriteTrace(LogTraceLevel.Debug, "{0}: Process image {1}", element.Id, image.Id);
                    
                    // Called for its effect: the image is cached under its ID here, which
                    // GetByCategory later relies on.
                    MPElementImageData imageData = ConvertImageWithCaching(image);

                    lock (entry)
                    {
                        entry.ImageIds.Add(image.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached image when present. Otherwise it reads the image resource bytes and
        /// stores them as Base64 with the image's category IDs, then caches the result. Example: a
        /// 3-byte resource becomes 4 Base64 characters. If two threads build the same image,
        /// AddOrUpdate keeps the last one.
        /// </summary>
        private MPElementImageData ConvertImageWithCaching(ManagementPackImage imageObj)
        {
            if (imageObj == null)
            {
                throw new ArgumentNullException("imageObj", "ManagementPackImage must be not null for ConvertImageWithCaching");
            }
            using (Tracer trace = new Tracer(imageObj.Id))
            {
                if (this._imageCacheDic.ContainsKey(imageObj.Id))
                {
                    return _imageCacheDic[imageObj.Id];
                }
                else
                {
                    MPElementImageData imageData = new MPElementImageData();
                    // The resource data is expected as a MemoryStream, whose full contents ToArray
                    // copies.
                    MemoryStream ms = (MemoryStream)imageObj.ManagementGroup.Resources.GetResourceData(imageObj.Id);
                    imageData.Base64Data = Convert.ToBase64String(ms.ToArray());

                    foreach (ManagementPackCategory category in imageObj.GetCategories())
                    {
                        imageData.Categories.Add(category.Value.Id);
                    }

                    _imageCacheDic.AddOrUpdate(imageObj.Id, imageData, (key, v) => { return imageData; });

                    return imageData;
                }
            }
        }

        /// <summary>
        /// Ensures an up-to-date entry: builds it when the element has none, and rebuilds it when
        /// the cached timestamp is older than the element's LastModified. After a fresh build the
        /// timestamps match, so the second check does not rebuild again.
        /// </summary>
        private MPElementImageDataList CheckAndGetList(ManagementPackElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element", "management pack element can't be null for CheckAndGetList");
            }

            using (Tracer trace = new Tracer(element.Id))
            {
                if (!_mpElementImageCacheDic.ContainsKey(element.Id))
                {
                    this.SaveImageData(element);
                }

                if (this._mpElementImageCacheDic[element.Id].CachedLastModified < element.LastModified)
                {
                    trace.WriteTrace(LogTraceLevel.Debug, "MPElement was changed since last caching");
                    this.SaveImageData(element);
                }

                return this._mpElementImageCacheDic[element.Id];
            }
        }

        public Dictionary<Type, bool> GetCacheState()
        {
            using (Tracer trace = new Tracer())
            {
                // Returns the live dictionary, so callers see later updates from running loaders.
                return this._complititionDic;
            }
        }

        /// <summary>
        /// Returns the Base64 data of the first image, in the element's ImageIds order, whose
        /// categories include categoryId. Returns null when the element has no images or none
        /// matches. IDs missing from the image cache are skipped.
        /// </summary>
        public string GetByCategory(ManagementPackElement element, Guid categoryId)
        {
            using (Tracer trace = new Tracer(string.Format("{0}, {1}", element?.Id, categoryId)))
            {
                if (element == null)
                {
                    throw new ArgumentNullException("element", "management pack element can't be null");
                }

                try
                {
                    MPElementImageDataList imageList = this.CheckAndGetList(element);

                    if (this._mpElementImageCacheDic[element.Id].ImageIds.Count() == 0)
                    {
                        return null;
                    }

                    MPElementImageData imgObj = this._mpElementImageCacheDic[element.Id].ImageIds.Where(v => { return this._imageCacheDic.ContainsKey(v) && this._imageCacheDic[v].Categories.Contains(categoryId); }).Select(v => this._imageCacheDic[v]).FirstOrDefault();

                    if (imgObj != null)
                    {
                        return imgObj.Base64Data;
                    }
                    else
                    {
                        return null;
                    }

                }
                catch (Exception ex)
                {
                    // On failure the element's image IDs and their categories are logged before
                    // the exception is wrapped and rethrown.
                    string debugInfo = "mpElementImageCacheDic for this element:" + Environment.NewLine;

                    foreach (Guid v in this._mpElementImageCacheDic[element.Id].ImageIds)
                    {
                        debugInfo += string.Format("\timageId: {0}{1}", v, Environment.NewLine);
                        if (this._imageCacheDic.ContainsKey(v))
                        {
                            debugInfo += "\tcategories:" + Environment.NewLine;
                            foreach (Guid category in this._imageCacheDic[v].Categories)
                            {
                                debugInfo += "\t\t" + category.ToString() + Environment.NewLine;
                            }
                        }
                        else
                        {
                            debugInfo += "\t\tNot present in cache" + Environment.NewLine;
                            
                        }
                    }
                    trace.WriteTrace(LogTraceLevel.Error, debugInfo);

                    throw new Exception(string.Format("Unable to get image data for element {0} ({1}) by category {2}", element.Name, element.GetType().Name, categoryId), ex);
                }
            }

        }
        /// <summary>
        /// Resolves the element by ID through the SDK service's management group and delegates.
        /// Only views and folders are supported; any other T throws NotImplementedException.
        /// </summary>
        public string GetByCategory<T>(Guid elementId, Guid categoryId, ISdkService sdkService) where T: ManagementPackElement
        {
            if (typeof(T) == typeof(ManagementPackView))
            {
                return this.GetByCategory(sdkService.MG.Presentation.GetView(elementId), categoryId);
            }
            else if (typeof(T) == typeof(ManagementPackFolder))
            {
                return this.GetByCategory(sdkService.MG.Presentation.GetFolder(elementId), categoryId);
            }
            else
            {
                throw new NotImplementedException(string.Format("GetByCategory for method {0} is not implemented", typeof(T).FullName));
            }
            
        }
        /// <summary>
        /// An empty array stands for no matching image; otherwise the Base64 text is decoded back
        /// to the original bytes.
        /// </summary>
        public byte[] GetAsArray(ManagementPackElement element, Guid categoryId)
        {
            string dataString = this.GetByCategory(element, categoryId);

            return String.IsNullOrEmpty(dataString) ? new byte[] { } : Convert.FromBase64String(dataString);
        }

        public byte[] GetAsArray<T>(Guid elementId, Guid categoryId, ISdkService sdkService) where T : ManagementPackElement
        {
            string dataString = this.GetByCategory<T>(elementId, categoryId, sdkService);


            return String.IsNullOrEmpty(dataString) ? new byte[] { } :  Convert.FromBase64String(dataString);
        }

        /// <summary>
        /// True when the file is gone afterwards, including when it never existed; false, with an
        /// error logged, when deletion throws.
        /// </summary>
        private bool DeleteCacheFile(string path) 
        {
            using (Tracer trace = new Tracer(path))
            {
                try
                {
                    FileInfo file = new FileInfo(path);

                    if (file.Exists)
                    {
                        file.Delete();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    trace.WriteTrace(LogTraceLevel.Error, "Unable to read delete file: {0}", ex.Message);
                }
                return false;
            }


        }

        public string DisplayName { get { return "Image cache"; } }

        public bool Resetable { get { return true; } }

        public bool Refreshable { get { return true; } }

        /// <summary>
        /// Counts distinct cached images, not elements.
        /// </summary>
        public long Size { get { return this._imageCacheDic.Count; } }

        /// <summary>
        /// Clears memory but keeps the files, so FillCache reloads them and queries only elements
        /// changed since the element file was written.
        /// </summary>
        public async Task<bool> RefreshCache()
        {
            // Clearing the completion state lets the loaders register their types again without a
            // duplicate-key error.
            this._complititionDic.Clear();
            this._imageCacheDic.Clear();
            this._mpElementImageCacheDic.Clear();

            var result = await this.FillCache();

            return result;
        }

        public async Task<bool> ResetCache()
        {
            // Short-circuit: if the element file cannot be deleted, the image file is not tried
            // and the in-memory cache is left untouched.
            bool result = this.DeleteCacheFile(mpElementImageCachePath) && this.DeleteCacheFile(mpImageCachePath);

            if (!result)
            {
                return false;
            }

            this._complititionDic.Clear();
            this._imageCacheDic.Clear();
            this._mpElementImageCacheDic.Clear();

            // With both files gone, ReadCacheFile returns null for each, so every view and folder
            // is loaded.
            var refreshResult = await this.FillCache();

            return refreshResult;
        }
    }


}
