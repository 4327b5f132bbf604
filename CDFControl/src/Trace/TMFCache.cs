/*
 * Resolves the TMF format files needed to decode a trace event for a provider GUID by walking a
 * fixed chain of sources, and keeps what it finds in a per-GUID in-memory cache. SearchAndParse
 * drives the flow. It first tries the TMFs already cached for the GUID, and when none decodes the
 * event it asks DoNextSearch to move the GUID's CacheEntry state through the disk cache folder,
 * the configured TMF path, the online TMF server and the indexing server. Loaded TMFs go into the
 * in-memory index, and TMFs from files and downloads are also written to TMFDiskCacheFolder, so
 * the first stage finds them next time. Server availability flags are shared by all GUIDs, and a
 * transport failure clears them, after which that source is skipped. Per-stage hit and miss
 * counters and a count of GUIDs never found are kept for reporting.
 */
namespace CDFControl.Trace
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class TMFCache
    {
        /// <summary>
        /// Singleton with a private constructor, so the cache, the statistics and the server flags
        /// are shared across the whole process.
        /// </summary>
        public static TMFCache Instance = new TMFCache();

        /// <summary>
        /// Pair of counters for one search stage: hits counts searches where the stage found TMFs,
        /// misses counts searches where it found none.
        /// </summary>
        public class CacheTracker
        {
            public int hits;

            public int misses;

            public CacheTracker(int hits, int misses)
            {
                this.hits = hits;
                this.misses = misses;
            }
        }

        /// <summary>
        /// Set only after the whole guid index has been read from an OK response. Until then
        /// TryOnlineTmf requests every GUID from the server instead of checking
        /// mTmfOnlineServerGuidIndex.
        /// </summary>
        private bool mTmfOnlineIndexDownloadComplete;

        /// <summary>
        /// Set as soon as downloadOnlineServerGuidIndex starts, whether or not the download later
        /// succeeds; isTmfIndexDownoadInitiated reports it.
        /// </summary>
        private bool mTmfOnlineIndexDownloadInitiated;

        /// <summary>
        /// Recreated by SetParameters for the given window handle, and left null when dynamic TMF
        /// is turned off.
        /// </summary>
        private CDFControl.Network.InternetClient mDownloadClient;

        private IntPtr mFormHandle;

        /// <summary>
        /// Root of the online TMF server: SetBaseUrl sets it to a resource URL plus the XAXD/
        /// segment, and callers append guids.txt or &lt;guid&gt;.tmf.
        /// </summary>
        private string mBaseUri = null;

        /// <summary>
        /// Cleared by a transport failure against the online TMF server. Nothing in this class sets
        /// it back to true, so once cleared DoNextSearch skips that source for every GUID.
        /// </summary>
        private bool IsTmfOnlineServerAvailable = true;

        /// <summary>
        /// Root of the indexing server. Each GUID has a folder &lt;guid&gt;.tmf/ there, with an
        /// index.txt that lists its TMF file names.
        /// </summary>
        private string mIndexingBaseUri = null;
        /// <summary>
        /// The constructor sets this to true. SetParameters replaces it with the result of a HEAD
        /// probe, and transport failures in the indexed download paths clear it.
        /// </summary>
        private bool IsIndexingServerAvailable = false;


        public bool isTmfIndexDownoadInitiated()
        {
            return this.mTmfOnlineIndexDownloadInitiated;
        }

        /// <summary>
        /// Stores the downloaded index for the tmf files from server.
        /// </summary>
        private ConcurrentDictionary<string, int> mTmfOnlineServerGuidIndex = new ConcurrentDictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Store the consumer option
        /// </summary>
        private ConsumerOption mOption = OptionUtil.Instance.GetConsumerOption();

        /// <summary>
        /// Cache for TMF based on guid
        /// </summary>
        private ConcurrentDictionary<Guid, CacheEntry> mCache = new ConcurrentDictionary<Guid, CacheEntry>();

        /// <summary>
        /// Tells the satats for the tmf cache.
        /// Hits Search of tmf with given GUID found it previously in given segment of the
        /// tmf look up.
        /// Miss Search of tmf found nothing in the given segment.
        /// </summary>
        public ConcurrentDictionary<CacheState, CacheTracker> mCacheStats = new ConcurrentDictionary<CacheState, CacheTracker>()
        {
            {CacheState.NotSearched, new CacheTracker(0,0) },
            {CacheState.DiskCacheSearchCompleted, new CacheTracker(0,0)},
            {CacheState.PathSearchCompleted, new CacheTracker(0,0)},
            {CacheState.ClassicServerSearchCompleted, new CacheTracker(0,0)},
            {CacheState.AllSearchCompleted, new CacheTracker(0,0)},
        };

        /// <summary>
        /// Miss requests for non existent tmf
        /// </summary>
        public ConcurrentDictionary<string, int> mMissingTmfGuids = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Shared by TryIndexedTMF and its parallel DownloadIndexedTmf calls; the other downloads
        /// each create their own client.
        /// </summary>
        private HttpClient mHttpClient = new HttpClient();

        /// <summary>
        /// Runs once, for Instance. The indexing server counts as available until SetParameters
        /// probes it. The magic TMFs from the resources are preloaded so they are found without any
        /// search.
        /// </summary>
        private TMFCache()
        {
            this.mIndexingBaseUri = Properties.Resources.Trace_Internal_TMFIndexer_URL;
            SetBaseUrl(RunningEnvironment.InternalRunning);
            this.IsIndexingServerAvailable = true;
            this.IsTmfOnlineServerAvailable = true;
            this.mTmfOnlineIndexDownloadInitiated = false;
            this.mTmfOnlineIndexDownloadComplete = false;
            AddMagicTmf();
        }

        /// <summary>
        /// Sets the base download url depeneding if we are in obrotro network or not.
        /// </summary>
        /// <param name="bInternal"></param>
        private void SetBaseUrl(bool bInternal)
        {
            mBaseUri = bInternal ? Properties.Resources.Trace_Internal_TMF_URL : Properties.Resources.Trace_External_TMF_URL;
            // The trailing slash lets callers append a file name directly, as in mBaseUri +
            // "guids.txt".
            mBaseUri = mBaseUri + "XAXD/";
        }

        /// <summary>
        /// Sets the windows handle and re-creates the download client
        /// </summary>
        /// <param name="handle">Windows handle</param>
        public void SetParameters(IntPtr handle)
        {
            mFormHandle = handle;
            // The previous client is disposed before it is replaced, so repeated calls do not
            // leave clients open.
            if (mDownloadClient != null)
            {
                mDownloadClient.Dispose();
                mDownloadClient = null;
            }

            // With dynamic TMF off, mDownloadClient stays null.
            if (mOption.UseDynamicTMF)
            {
                mDownloadClient = new CDFControl.Network.InternetClient(handle);
            }

            // Blocking HEAD probe with a 3 second timeout. It runs on every call, so it can turn
            // the indexing source back on after an earlier failure.
            IsIndexingServerAvailable = IsIndexServerAvailable();
        }


        /// <summary>
        /// Searches for the guid in all TMF sources and parses
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="index"></param>
        /// <param name="pData"></param>
        /// <param name="dataLength"></param>
        /// <param name="decodedEvent"></param>
        public void SearchAndParse(Guid guid, int index, IntPtr pData, uint dataLength, ref DecodedEvent decodedEvent, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::SearchAndParse Enter: guid:" + guid.ToString());

            // Check if this guid has been already cached before, by maching guid and the tmf index state
            mCache.GetOrAdd(guid, (key) =>
            {
                return new CacheEntry();
            });

            // GetOrAdd above makes sure an entry exists, so the indexer reads below find one. A
            // new GUID gets its first search before any parse. A magic GUID is already
            // AllSearchCompleted with TMFs, so neither branch runs for it.
            if (mCache[guid].State == CacheState.NotSearched)
            {
                // Trigger first search
                DoNextSearch(guid, pointerSize);
            }/* Handle the case where we queried the miss request again*/
            else if (mCache[guid].FoundTMFs.Count == 0 && mCache[guid].State == CacheState.AllSearchCompleted)
            {
                // DoNextSearch counts a GUID the first time every source fails. This branch counts
                // each later request for the same GUID, so the tally shows how often an unknown
                // GUID is seen.
                mMissingTmfGuids.AddOrUpdate(guid.ToString(), 1, (key, oldValue) => oldValue + 1);
            }


            // Each failed parse moves the search forward by at least one source, so the loop runs
            // at most four DoNextSearch calls. For example, a GUID whose disk TMF cannot decode
            // this index goes on to the TMF path and then to the servers, until a parse succeeds
            // or the state reaches AllSearchCompleted.
            while (!Parse(guid, index, pData, dataLength, ref decodedEvent))
            {
                if (mCache[guid].State == CacheState.AllSearchCompleted)
                {
                    break;
                }

                DoNextSearch(guid, pointerSize);
            }

            Logger.Instance.Debug("TMFCache::SearchAndParse exit: guid:" + guid.ToString());
        }

        /// <summary>
        /// Runs the search stages in order, starting from the GUID's current state, and falls
        /// through with goto until a stage finds TMFs or all stages are done. Each stage moves the
        /// state past itself first, so a stage runs at most once per cache entry. Its hit or miss
        /// is recorded under the state it started from. Example: NotSearched with an empty disk
        /// cache and a hit in the TMF path ends at PathSearchCompleted, with one NotSearched miss
        /// and one DiskCacheSearchCompleted hit.
        /// </summary>
        private void DoNextSearch(Guid guid, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::DoNextSearch Enter: guid:" + guid.ToString() + " cache state:" + mCache[guid].State);

            bool found = false;
            switch (mCache[guid].State)
            {
                case CacheState.NotSearched:
                    {
                        found = TryDiskCacheBasedTmf(guid, pointerSize);

                        mCache[guid].State = CacheState.DiskCacheSearchCompleted;
                        if (found)
                        {
                            mCacheStats[CacheState.NotSearched].hits++;

                            break;
                        }
                        else
                        {
                            mCacheStats[CacheState.NotSearched].misses++;
                        }
                    }
                    goto case CacheState.DiskCacheSearchCompleted;

                case CacheState.DiskCacheSearchCompleted:
                    {
                        found = TryPathBasedTmf(guid, pointerSize);

                        mCache[guid].State = CacheState.PathSearchCompleted;
                        if (found)
                        {
                            mCacheStats[CacheState.DiskCacheSearchCompleted].hits++;

                            break;
                        }
                        else
                        {
                            mCacheStats[CacheState.DiskCacheSearchCompleted].misses++;
                        }
                    }
                    goto case CacheState.PathSearchCompleted;

                case CacheState.PathSearchCompleted:
                    {
                        // With dynamic TMF disabled or the server marked unavailable, found stays
                        // false, so this source counts as a miss and the walk moves on.
                        if (mOption.UseDynamicTMF && IsTmfOnlineServerAvailable)
                        {
                            found = TryOnlineTmf(guid, pointerSize);
                        }

                        mCache[guid].State = CacheState.ClassicServerSearchCompleted;
                        if (found)
                        {
                            mCacheStats[CacheState.PathSearchCompleted].hits++;

                            break;
                        }
                        else
                        {
                            mCacheStats[CacheState.PathSearchCompleted].misses++;
                        }
                    }
                    goto case CacheState.ClassicServerSearchCompleted;

                case CacheState.ClassicServerSearchCompleted:
                    {
                        // Skipped when the probe or an earlier transport failure marked the
                        // indexing server unavailable; found then keeps the false left by the
                        // earlier stages, so this counts as a miss.
                        if (IsIndexingServerAvailable)
                        {
                            found = TryIndexedTMF(guid, pointerSize);
                        }

                        mCache[guid].State = CacheState.AllSearchCompleted;
                        if (found)
                        {
                            mCacheStats[CacheState.ClassicServerSearchCompleted].hits++;
                        }
                        else
                        {
                            mCacheStats[CacheState.ClassicServerSearchCompleted].misses++;
                            // Only this last stage records the GUID as missing; misses in the
                            // earlier stages are only counted.
                            mMissingTmfGuids.AddOrUpdate(guid.ToString(), 1, (key, oldValue) => oldValue + 1);
                        }

                        break;
                    }
                // AllSearchCompleted and any other state leave the entry unchanged.
                default:
                    {
                        break;
                    }
            }

            Logger.Instance.Debug("TMFCache::DoNextSearch Exit: guid:" + guid.ToString() + " cache state:" + mCache[guid].State);
        }

        /// <summary>
        /// Converts the product id to the tmf folder & search path
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private bool TryDiskCacheBasedTmf(Guid guid, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::TryDiskCacheBasedTmf Enter: guid:" + guid.ToString());

            // Every TMF stored for the GUID in the disk cache folder is added to the in-memory
            // index. Finding any file counts as found, even if none of them later decodes the
            // event.
            List<TMF> cachedTmfList = TMFDiskCacheFolder.Instance.Get(guid, pointerSize);
            if (cachedTmfList.Count > 0)
            {
                foreach (TMF tmf in cachedTmfList)
                {
                    AddTmfToIndex(tmf);
                }

                Logger.Instance.Debug("TMFCache::TryDiskCacheBasedTmf Exit1: guid:" + guid.ToString());

                return true;
            }

            Logger.Instance.Debug("TMFCache::TryDiskCacheBasedTmf Exit2: guid:" + guid.ToString());

            return false;
        }

        /// <summary>
        /// Loads the GUID's TMF from the configured TMF path, adds it to the index and copies its
        /// source file into the disk cache, so the first stage finds it next time. If loading
        /// throws, whatever was read before the failure is still kept when Count is above zero, but
        /// the method returns false so the search moves on.
        /// </summary>
        private bool TryPathBasedTmf(Guid guid, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::TryPathBasedTmf Enter: guid:" + guid.ToString());

            TMF tmf = new TMF(guid);

            try
            {
                tmf.PointerSize = pointerSize;
                tmf.LoadFromPath(this.mOption.TMFPath);

                AddTmfToIndex(tmf);
                AddTmfToDiskCache(tmf);

                Logger.Instance.Debug("TMFCache::TryPathBasedTmf Exit1: guid:" + guid.ToString());

                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to load TMF from local tmf path. {0}", e.Message);
            }

            if (tmf.Count > 0)
            {
                AddTmfToIndex(tmf);
                AddTmfToDiskCache(tmf);
            }

            Logger.Instance.Debug("TMFCache::TryPathBasedTmf Exit2: guid:" + guid.ToString());

            return false;
        }

        /// <summary>
        /// Parse the trace using TMF from the cache;
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <param name="index">Index of the trace</param>
        /// <param name="pData">Variable data</param>
        /// <param name="dataLength">Variable Data length</param>
        /// <param name="decodedEvent">Parsed data</param>
        /// <returns></returns>
        private bool Parse(Guid guid, int index, IntPtr pData, uint dataLength, ref DecodedEvent decodedEvent)
        {
            Logger.Instance.Debug("TMFCache::Parse Enter: guid:" + guid.ToString());

            // Uses the same lock as AddTmfToIndex, so parallel downloads cannot change the list
            // while it is being enumerated.
            lock (mCache[guid].FoundTMFs)
            {
                // TMFs are tried in the order they were added; the first one that gives a
                // non-empty event wins.
                foreach (TMF tmf in mCache[guid].FoundTMFs)
                {
                    tmf.Parse(index, pData, dataLength, ref decodedEvent);
                    if (!TMF.IsEventEmpty(decodedEvent))
                    {
                        Logger.Instance.Debug("TMFCache::Parse Exit1: guid:" + guid.ToString());

                        return true;
                    }
                }

                // Failed to parse with all the cached tmf
                // Parse again to get the message but following sources will have to figure the right TMF
                if (decodedEvent.Message != string.Format(Properties.Resources.Trace_Unknow_Index, index, guid.ToString())
                    && decodedEvent.Message != string.Format(Properties.Resources.Trace_Unknow_Format, index, guid.ToString()))
                {
                    // A TMF built only from the GUID, with nothing loaded into it, parses the
                    // event again to set its message. This step is skipped when the message is
                    // already the unknown-index or unknown-format text for this index and GUID.
                    TMF tmf = new TMF(guid);
                    tmf.Parse(index, pData, dataLength, ref decodedEvent);
                }

                Logger.Instance.Debug("TMFCache::Parse Exit2: guid:" + guid.ToString());

                // False tells SearchAndParse to try the next source.
                return false;
            }
        }


        /// <summary>
        /// Downloads guids.txt from the online TMF server and stores each line as a key of the
        /// case-insensitive index, so TryOnlineTmf can skip GUIDs whose &lt;guid&gt;.tmf the server
        /// does not list. TryAdd ignores duplicate lines. The request blocks on .Result until the
        /// transfer ends.
        /// </summary>
        public void downloadOnlineServerGuidIndex(object data)
        {
            // Set before any network work, so callers see the download as started even if it later
            // fails.
            mTmfOnlineIndexDownloadInitiated = true;

            String url = mBaseUri + "guids.txt";
            Logger.Instance.Debug("TMFCache::downloadOnlineServerGuidIndex:" + url);

            try
            {
                HttpClient client = new HttpClient();

                HttpResponseMessage response = client.GetAsync(url).Result;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Logger.Instance.Debug("TMFCache::downloadOnlineServerGuidIndex: GetResponse OK");

                    using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                    {
                        int count = 0;
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            while (reader.Peek() != -1)
                            {
                                string line = reader.ReadLine();
                                Logger.Instance.Debug("TMFCache::downloadOnlineServerGuidIndex LoadFromStream line count:" + ++count + " line:" + line);
                                mTmfOnlineServerGuidIndex.TryAdd(line, 0);
                            }
                            // Set only after the whole stream has been read. A non-OK status or an
                            // exception leaves it false, and TryOnlineTmf then keeps requesting
                            // every GUID.
                            mTmfOnlineIndexDownloadComplete = true;
                        }
                    }
                }
            }
            catch (WebException exp)
            {
                // ProtocolError means the server replied with an error status, so it still counts
                // as reachable; any other status turns the online source off.
                if (exp.Status != WebExceptionStatus.ProtocolError)
                {
                    this.IsTmfOnlineServerAvailable = false;
                }
                Logger.Instance.WarnFormat("TMFCache::downloadOnlineServerGuidIndex: {0}", exp);
            }
            catch (AggregateException exp)
            {
                // HttpClient throws only when the transfer fails; an error status is a response.
                this.IsTmfOnlineServerAvailable = false;
                Logger.Instance.WarnFormat("TMFCache::downloadOnlineServerGuidIndex: {0}", exp);
            }
            catch (Exception exp)
            {
                // Other failures are only logged and leave availability unchanged.
                Logger.Instance.WarnFormat("TMFCache::downloadOnlineServerGuidIndex: Unable to download index file {0}", exp);
            }

            Logger.Instance.Debug("TMFCache::downloadOnlineServerGuidIndex: Exit. Guid index count:" + mTmfOnlineServerGuidIndex.Count);
        }

        /// <summary>
        /// Donwloads the TMF data and loads it into the Cache.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private bool TryOnlineTmf(Guid guid, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::TryOnlineTMF: Enter guid :" + guid);
            TMF tmf = new TMF(guid);
            tmf.PointerSize = pointerSize;

            bool tmfLoaded = false;
            string file = string.Format("{0}.tmf", guid.ToString());
            String uri = mBaseUri + file;

            HttpClient client = new HttpClient();

            // Once the index is complete, a GUID whose <guid>.tmf is not listed is reported as not
            // found without a request. Guid.ToString gives lowercase and the index ignores case,
            // so uppercase lines still match.
            if (mTmfOnlineIndexDownloadComplete &&
              !mTmfOnlineServerGuidIndex.ContainsKey(file))
            {
                Logger.Instance.Debug("TryOnlineTMF: File not available in Online Server :" + file);
                return tmfLoaded;
            }

            try
            {
                Logger.Instance.Debug("TMFCache::TryOnlineTMF: download:" + uri);

                HttpResponseMessage response = client.GetAsync(uri).Result;
                // A non-OK status skips loading, and the method returns false.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (Stream stream = response.Content.ReadAsStreamAsync().Result)
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The copy reads the response to its end, so the TMF is loaded from the
                        // copy, rewound; the same copy is then written to the disk cache.
                        stream.CopyTo(ms);
                        try
                        {
                            ms.Position = 0;
                            tmf.LoadFromStream(ms);
                            // True only when LoadFromStream returned without throwing.
                            tmfLoaded = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable toload TMF from online indexed tmf path. {0}", e);
                        }

                        // Partly loaded content is kept even when loading threw, but the result
                        // stays false and the search continues.
                        if (tmf.Count > 0)
                        {
                            AddTmfToIndex(tmf);
                            // A null name makes the disk cache name the file by its SHA-1 hash.
                            AddTmfToDiskCache(tmf, ms, null);
                        }
                    }
                }
            }
            catch (System.Net.WebException exp)
            {
                if (exp.Status != WebExceptionStatus.ProtocolError)
                {
                    this.IsTmfOnlineServerAvailable = false;
                }
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0} {1}", guid, exp);
            }
            catch (AggregateException exp)
            {
                // HttpClient throws only when the transfer fails; an error status is a response.
                this.IsTmfOnlineServerAvailable = false;
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0} {1}", guid, exp);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0} {1}", guid, e);
            }


            Logger.Instance.Debug("TMFCache::TryOnlineTMF: Exit guid :" + guid + " tmf loaded:" + tmfLoaded);
            return tmfLoaded;
        }

        /// <summary>
        /// Attempts to download TMFs for the given product id and add it to the index, also adds it to TMFDiskCache folder.
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        private bool TryIndexedTMF(Guid guid, int pointerSize)
        {
            Logger.Instance.Debug("TMFCache::TryIndexedTMF Enter: guid:" + guid.ToString());

            string file = string.Format("{0}.tmf", guid.ToString());
            // Builds the address of the GUID's index.txt on the indexing server, as in base +
            // "<guid>.tmf/index.txt". Each line of the response names one TMF file in that folder.
            string url = mIndexingBaseUri + file + "/index.txt";

            try
            {
                HttpResponseMessage response = mHttpClient.GetAsync(url).Result;
                List<string> tmfFiles = new List<string>();

                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStreamAsync().Result))
                    {
                        while (!reader.EndOfStream)
                        {
                            tmfFiles.Add(reader.ReadLine());
                        }
                    }
                }

                // Listed files already in the disk cache are not downloaded again. The comparison
                // is by exact, case-sensitive name against the 40-character names the disk cache
                // reports.
                List<string> cacheFileNames = TMFDiskCacheFolder.Instance.GetFileNames(guid);

                // Downloads run concurrently, each into its own TMF. AddTmfToIndex locks the
                // entry's list, so results may be added in any order.
                Parallel.ForEach(tmfFiles, (line) =>
                {
                    if (!cacheFileNames.Contains(line))
                    {
                        // Missing file from cache, Attempt to download.
                        TMF tmf = new TMF(guid);
                        tmf.PointerSize = pointerSize;

                        DownloadIndexedTmf(guid, tmf, line);
                    }
                });

                Logger.Instance.Debug("TMFCache::TryIndexedTMF Exit1: guid:" + guid.ToString());

                // Reached whenever no exception escapes, including when the index status is not OK
                // and tmfFiles is therefore empty.
                return true;
            }
            catch (System.Net.WebException e)
            {
                // As with the online server, only failures other than an error status turn the
                // indexing source off.
                if (e.Status != WebExceptionStatus.ProtocolError)
                {
                    this.IsIndexingServerAvailable = false;
                }

                Logger.Instance.WarnFormat("Unable to load TMF from online tmf path. {0}", e);
            }
            catch (AggregateException e)
            {
                // HttpClient throws only when the transfer fails; an error status is a response.
                this.IsIndexingServerAvailable = false;
                Logger.Instance.WarnFormat("Unable to load TMF from online tmf path. {0}", e);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to load TMF from online tmf path. {0}", e);
            }

            Logger.Instance.WarnFormat("Unable to load TMF for {0}", guid.ToString());
            Logger.Instance.Debug("TMFCache::TryIndexedTMF Exit2: guid:" + guid.ToString());

            return false;
        }

        /// <summary>
        /// Downloads one listed file from the GUID's folder on the indexing server into the given
        /// TMF. If any content loaded, it is indexed and stored in the disk cache under the listed
        /// name, which Add accepts only if it resolves directly inside the GUID folder. Every
        /// exception is caught and logged, so one bad file does not stop the other parallel
        /// downloads.
        /// </summary>
        private void DownloadIndexedTmf(Guid guid, TMF tmf, string line)
        {
            Logger.Instance.Debug("TMFCache::DownloadIndexedTmf Enter: guid:" + guid.ToString());

            string file = string.Format("{0}.tmf", guid.ToString());
            string tmfFileUrl = mIndexingBaseUri + file + "/" + line;
            Logger.Instance.InfoFormat("Loading indexed TMF file {0}", tmfFileUrl);

            try
            {
                HttpResponseMessage response = mHttpClient.GetAsync(tmfFileUrl).Result;
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    using (Stream s = response.Content.ReadAsStreamAsync().Result)
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The copy reads the response to its end, so the TMF is loaded from the
                        // copy, rewound; the same copy is then written to the disk cache.
                        s.CopyTo(ms);

                        try
                        {
                            ms.Position = 0;
                            tmf.LoadFromStream(ms);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable toload TMF from online indexed tmf path. {0}", e);
                        }

                        if (tmf.Count > 0)
                        {
                            AddTmfToIndex(tmf);
                            AddTmfToDiskCache(tmf, ms, line);
                        }
                    }
                }
            }
            catch (System.Net.WebException e)
            {
                if (e.Status != WebExceptionStatus.ProtocolError)
                {
                    // The cleared flag affects later searches for all GUIDs, not downloads that
                    // are already running.
                    this.IsIndexingServerAvailable = false;
                }
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0}, tmf file {1}. {2}", guid, line, e);
            }
            catch (AggregateException e)
            {
                // HttpClient throws only when the transfer fails; an error status is a response.
                this.IsIndexingServerAvailable = false;
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0}, tmf file {1}. {2}", guid, line, e);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to download TMF for guid {0}, tmf file {1}. {2}", guid, line, e);
            }

            Logger.Instance.Debug("TMFCache::DownloadIndexedTmf Exit: guid:" + guid.ToString());
        }

        /// <summary>
        /// Add TMF to index for future access through SEARCH_BY_GUID path
        /// </summary>
        /// <param name="tmf"></param>
        private void AddTmfToIndex(TMF tmf)
        {
            Logger.Instance.Debug("TMFCache::AddTmfToIndex Enter: guid:" + tmf.Guid.ToString());

            // GetOrAdd lets a TMF be added for a GUID that has no entry yet, as happens for the
            // magic TMFs at startup.
            CacheEntry cacheEntry = mCache.GetOrAdd(tmf.Guid, (key) =>
            {
                return new CacheEntry();
            });

            // Parse enumerates this list under the same lock, so additions from parallel downloads
            // never overlap an enumeration.
            lock (cacheEntry.FoundTMFs)
            {
                cacheEntry.FoundTMFs.Add(tmf);
            }

            Logger.Instance.Debug("TMFCache::AddTmfToIndex Exit: guid:" + tmf.Guid.ToString());
        }

        /// <summary>
        /// Add TMF to DiskCacheFolder for faster access in future
        /// </summary>
        /// <param name="tmf"></param>
        private void AddTmfToDiskCache(TMF tmf)
        {
            Logger.Instance.Debug("TMFCache::AddTmfToDiskCache Enter: guid:" + tmf.Guid.ToString());

            // Copies the file the TMF was loaded from into the disk cache, which names the copy by
            // the hash of its content.
            TMFDiskCacheFolder.Instance.Add(tmf.Guid, tmf.LocalFilePath);

            Logger.Instance.Debug("TMFCache::AddTmfToDiskCache Exit: guid:" + tmf.Guid.ToString());
        }

        /// <summary>
        /// Add TMF to DiskCacheFolder for faster access in future
        /// </summary>
        /// <param name="tmf"></param>
        private void AddTmfToDiskCache(TMF tmf, Stream data, string fileName)
        {
            Logger.Instance.Debug("TMFCache::AddTmfToDiskCache2 Enter: guid:" + tmf.Guid.ToString());

            // Loading the TMF from this stream left the position at the end. Without rewinding,
            // the disk cache would read nothing from it.
            data.Position = 0;
            TMFDiskCacheFolder.Instance.Add(tmf.Guid, data, fileName);

            Logger.Instance.Debug("TMFCache::AddTmfToDiskCache2 Exit: guid:" + tmf.Guid.ToString());
        }

        /// <summary>
        /// Empties the index, typically when new consumer is installed.
        /// </summary>
        public void Reset()
        {
            // Clearing also drops the magic TMFs and every search state, so the magic TMFs are
            // added again and all other GUIDs start over from NotSearched. Statistics are kept.
            this.mCache.Clear();
            AddMagicTmf();
        }

        public void resetTMFCacheStats()
        {
            // The keys are copied to a list first; only the counters change, never the dictionary
            // itself.
            foreach (var key in mCacheStats.Keys.ToList())
            {
                mCacheStats[key].hits = 0;
                mCacheStats[key].misses = 0;
            }
            mMissingTmfGuids.Clear();
        }

        /// <summary>
        /// Loads TMFs stored as resource pairs numbered 1, 2, 3 and so on, formatting each key from
        /// the Magic_TMF_Guid and Magic_TMF_File templates, and stops when either string of a pair
        /// is missing. Any exception ends the loop and keeps the TMFs loaded so far.
        /// </summary>
        private void AddMagicTmf()
        {
            string magicGuidTag = Properties.Resources.Magic_TMF_Guid;
            string magicFileTag = Properties.Resources.Magic_TMF_File;
            int magicFileId = 1;

            try
            {
                while (true)
                {
                    string guidKey = string.Format(magicGuidTag, magicFileId);
                    string fileKey = string.Format(magicFileTag, magicFileId);

                    string guidValue = Properties.Resources.ResourceManager.GetString(guidKey);
                    string fileData = Properties.Resources.ResourceManager.GetString(fileKey);

                    if (guidValue == null || fileData == null)
                    {
                        break;
                    }

                    TMF tmf = new TMF(Utility.ParseGuid(guidValue));
                    tmf.LoadFromString(fileData);
                    AddTmfToIndex(tmf);
                    // Nothing to search for: the resources are the only source of a magic TMF.
                    mCache[tmf.Guid].State = CacheState.AllSearchCompleted;

                    magicFileId++;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Debug(e.Message);
            }
        }

        /// <summary>
        /// Sends a HEAD request to the indexing server host with a 3000 ms timeout. Any exception,
        /// such as a timeout or an error status raised by GetResponse, returns false.
        /// </summary>
        private bool IsIndexServerAvailable()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create("https://" + Properties.Resources.Trace_Internal_TMFIndexer_Server);
                request.Method = "HEAD";
                request.Timeout = 3000;
                request.GetResponse().Close();
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Info(e);
                return false;
            }
        }
    }
}
