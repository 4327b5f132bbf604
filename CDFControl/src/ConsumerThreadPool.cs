/*
 * Splits a list of ETL files among worker threads, runs the caller's task callback on each thread
 * with its share, and reports progress until all are done. The constructor sizes the pool and
 * creates one context and unstarted thread per worker. start() then gives each context a run of
 * consecutive files, a numbered CSV path and an Etl2CsvConsumer, and starts its thread. Each
 * worker sets its done event and decrements the shared remaining count under a lock, and the one
 * that reaches zero sets the stop event. WaitForConsumers polls event totals every 250 ms until
 * that event fires, then waits on every done event. stop() and the status polling use the
 * consumers, so start() must run first.
 */
using System;
using System.Text;
using System.Threading;
using CDFControl.Trace;

namespace CDFControl
{
    #region Consumer ThreadPool

    public class ConsumerThreadPool
    {
        private string[] mSourceFiles;
        private string mDestFile;
        private uint mMaxNumberOfThreads = Constants.MAX_NUM_THREADS;
        private uint mTotalThreads;
        private uint mTotalFiles;
        private uint mMinFilesPerThread;
        private uint mAdditionalFilesToShare;
        /// <summary>
        /// Workers still running; decremented under mConsumerListLock, and the worker that brings
        /// it to zero sets mStopEvent.
        /// </summary>
        private uint mRemainingThreads;
        private myTaskCallBack mCallBackTask;
        private myStatusCallBack mCallBackStatusUpdate;
        private ConsumerThreadContext[] mThreadInfo;
        private object mConsumerListLock = new object();
        private string mStatusMsg = String.Empty;
        /// <summary>
        /// Set by the last worker, by stop(), or by the constructor when there are no workers; it
        /// ends the polling loop in WaitForConsumers.
        /// </summary>
        private ManualResetEvent mStopEvent = new ManualResetEvent(false);

        public ConsumerThreadPool(String[] sFilesIn, String sDestFileIn /* csv */,
                                    uint parsingThreadCount, myTaskCallBack callBackTaskIn,
                                    myStatusCallBack callBackStatusUpdateIn)
        {
            Logger.Instance.Debug("ThreadPoolUtil::ConsumerThreadPool Enter");

            mTotalFiles = (uint)sFilesIn.Length;
            mSourceFiles = sFilesIn;
            mDestFile = sDestFileIn;

            mMaxNumberOfThreads = parsingThreadCount;
            mCallBackTask = callBackTaskIn;
            mCallBackStatusUpdate = callBackStatusUpdateIn;

            // Calculate the number of threads need from the number of .ETLs and mMaxNumberOfThreads
            this.CalculateNumberOfThreads();

            //Total threads remaining intially the same as mTotalThreads.
            this.mRemainingThreads = this.mTotalThreads;
            // With no files there is no worker to signal the end, so WaitForConsumers returns at once.
            if (this.mRemainingThreads == 0)
            {
                mStopEvent.Set();
            }
            this.mThreadInfo = new ConsumerThreadContext[this.mTotalThreads];


            for (uint i = 0; i < this.mTotalThreads; i++)
            {
                this.mThreadInfo[i] = new ConsumerThreadContext();
                this.mThreadInfo[i].threadNum = i;
                this.mThreadInfo[i].doneEvent = new ManualResetEvent(false);
                // Total files for a set of threads including additional one sharing.
                this.mThreadInfo[i].FileName = new string[this.mMinFilesPerThread + 1];
                this.mThreadInfo[i].th = new Thread(ThreadPoolTaskCallBack);
            }

            Logger.Instance.Info("ThreadPoolUtil::ConsumerThreadPool totalThreads :" +
                             this.mTotalThreads + " minFilesPerThread:" + this.mMinFilesPerThread);

            Logger.Instance.Debug("ThreadPoolUtil::ConsumerThreadPool Exit");
        }

        public static void ShowThreadInformation(string taskName)
        {
            Thread t = Thread.CurrentThread;

            String sInfo = String.Format("{0} thread information", taskName) +
                    String.Format("   Background: {0}", t.IsBackground) +
                    String.Format("   Thread Pool: {0}", t.IsThreadPoolThread) +
                    String.Format("   OS Thread ID: {0}", t.ManagedThreadId);

            Logger.Instance.Debug(sInfo);
        }

        /// <summary>
        /// Example: 10 files with a limit of 4 threads gives 2 files per thread, 2 left over and 4
        /// threads. When the file count does not exceed the thread limit, the pool keeps ceil(files
        /// / MIN_FILES_PER_SET) threads with MIN_FILES_PER_SET as the per-thread count; zero files
        /// gives zero threads.
        /// </summary>
        private void CalculateNumberOfThreads()
        {
            // Process a minimum of "MIN_FILES_PER_SET" files per thread from the ETL source input.
            this.mTotalThreads = (this.mTotalFiles / Constants.MIN_FILES_PER_SET)
                                 + ((this.mTotalFiles % Constants.MIN_FILES_PER_SET > 0) ? 1u : 0u);

            Logger.Instance.Debug("ThreadPool::CalculateNumberOfThreads" +
                             " Constants.MIN_FILES_PER_SET: " + Constants.MIN_FILES_PER_SET
                             + ":mMaxNumberOfThreads :" + this.mMaxNumberOfThreads);

            // If there are still excess files to be factored beyond "MIN_FILES_PER_SET"
            // files per thread, then we knock back the number of threads to the maximum allowed while
            // calculating the minimum number of files required per Thread.
            if (this.mTotalFiles > this.mMaxNumberOfThreads)
            {
                this.mMinFilesPerThread = this.mTotalFiles / this.mMaxNumberOfThreads;
                this.mAdditionalFilesToShare = this.mTotalFiles % this.mMaxNumberOfThreads;
                this.mTotalThreads = this.mMaxNumberOfThreads;
            }
            else
            {
                this.mMinFilesPerThread = Constants.MIN_FILES_PER_SET;
            }

            Logger.Instance.Debug("ThreadPool::CalculateNumberOfThreads" +
                             " totalThreads : " + this.mTotalThreads +
                             ": sFiles.Length :" + mTotalFiles +
                             " minFilesPerThread :" + this.mMinFilesPerThread +
                             " additionalFilesToShare:" + this.mAdditionalFilesToShare);
        }

        /// <summary>
        /// Consumes mAdditionalFilesToShare while assigning files, so the split is made once; the
        /// first sets each take one extra file until the leftovers are gone.
        /// </summary>
        public void start()
        {
            Logger.Instance.Debug("ThreadPoolUtil::Start Enter");

            ShowThreadInformation("ThreadPool:Start Enter");
            uint filesCovered = 0;
            uint extraFileIndex = 0;

            for (uint set = 0; set < this.mTotalThreads; set++)
            {
                // filecount calculate by how many files the thread has to process for 
                // the given total ETL source input files.
                uint fileCount = mMinFilesPerThread;

                // copy extra as needed
                if (this.mAdditionalFilesToShare > 0)
                {
                    // In the 10-file, 4-thread example, sets 0 and 1 take 3 files each and sets 2
                    // and 3 take 2.
                    fileCount++;
                    this.mAdditionalFilesToShare--;
                    ++extraFileIndex;
                }

                for (uint i = 0; i < fileCount; i++)
                {
                    // skip last thread boundary condition  when files of last thread
                    // + additional are  not more than actual ETL source input file count.
                    if ((filesCovered + i) >= mSourceFiles.Length)
                    {
                        break;
                    }

                    // filesCovered is the index of this set's first file: after set s it is
                    // (s+1)*mMinFilesPerThread plus the extras handed out so far, giving 0, 3, 6,
                    // 8 in the 10-file example.
                    mThreadInfo[set].FileName[i] = mSourceFiles[filesCovered + i];
                    mThreadInfo[set].fileCount++;

                    Logger.Instance.Info("set:" + set + " files[" + i + "]=" +
                                     mThreadInfo[set].FileName[i] + " threadInfo.fileCount :"
                                     + mThreadInfo[set].fileCount);
                }

                // Next set of Events to process
                filesCovered = ((set + 1) * mMinFilesPerThread) + extraFileIndex;

                // Drops the last four characters of the destination (its extension) and appends a
                // per-set suffix, so out.csv becomes out, then the suffix, then .csv; the
                // destination must be at least four characters long.
                mThreadInfo[set].csvFileName = new StringBuilder(mDestFile.Substring(0, mDestFile.Length - 4)).Append(Utility.formatFileNameSuffix(set)).Append(@".csv").ToString();
                ShowThreadInformation("Thread pool Start:" + mThreadInfo[set].threadNum +
                                      " file:" + mThreadInfo[set].FileName[0] +
                                      " destfile:" + mThreadInfo[set].csvFileName);

                // The consumer gets the whole array plus the count of filled slots, since the
                // array can have a spare slot.
                mThreadInfo[set].consumer = new Etl2CsvConsumer(mThreadInfo[set].FileName, mThreadInfo[set].csvFileName, mThreadInfo[set].fileCount);
                mThreadInfo[set].th.Start(mThreadInfo[set]);
            }
            ShowThreadInformation("ThreadPool:Start Exit");

            Logger.Instance.Debug("ThreadPoolUtil::Start Exit");
        }

        /// <summary>
        /// Sums EventCount over all consumers for the status message; each count is read while its
        /// thread may still be running.
        /// </summary>
        private void updateThreadStatus()
        {
            long numEventsEstimated = 0;
            uint processedFileNum = 0;
            for (int set = 0; set < mTotalThreads; set++)
            {
                numEventsEstimated += mThreadInfo[set].consumer.EventCount;
                if (mThreadInfo[set].doneEvent.WaitOne(0))
                {
                    processedFileNum += mThreadInfo[set].fileCount;
                }
            }
            mStatusMsg = String.Format("Events processed {0}", numEventsEstimated);
        }

        private void ThreadPoolTaskCallBack(object threadContext)
        {
            ConsumerThreadContext info = threadContext as ConsumerThreadContext;
            ShowThreadInformation("ThreadPoolTaskCallBack Enter : Set:" + info.threadNum +
                                    " file:" + info.FileName[0]);

            // The caller's task does the conversion with this context; the done event and count
            // update below run only if it returns normally.
            mCallBackTask(threadContext);

            // Set before the count drops, so when the last worker sets the stop event every done
            // event is already set and the final waits in WaitForConsumers return at once.
            info.doneEvent.Set();

            lock (this.mConsumerListLock)
            {
                this.mRemainingThreads--;

                // if all threads are done, we notify main thread to terminate since Consumer thread does all job.
                if (mRemainingThreads == 0)
                {
                    mStopEvent.Set();
                }
            }
            ShowThreadInformation("ThreadPoolTaskCallBack Exit  : Set:" + info.threadNum +
                                    " file:" + info.FileName[0]);
        }

        /// <summary>
        /// Reports status through the callback every 250 ms until mStopEvent is set, either by the
        /// last worker, by stop(), or at once by the constructor when there are no workers.
        /// </summary>
        public void WaitForConsumers()
        {
            Logger.Instance.Debug("ThreadPoolUtil::WaitForConsumers: Enter ");

            if (mStopEvent != null)
            {
                Logger.Instance.Debug("ThreadPoolUtil::WaitForConsumers: EtlParse Wait for Stop event signaled or parsing complete ");
                bool quitParsing = false;
                while (!quitParsing)
                {
                    updateThreadStatus();
                    mCallBackStatusUpdate(mStatusMsg);
                    Logger.Instance.Debug(mStatusMsg);
                    // The wait doubles as the 250 ms polling interval; status goes to the callback
                    // before each wait, so at least one update is sent even if the event is
                    // already set.
                    if (mStopEvent.WaitOne(250) == true)
                    {
                        quitParsing = true;
                    }
                }
                Logger.Instance.Debug("ThreadPoolUtil::WaitForConsumers:EtlParse Done Wait for Stop event signaled or parsing complete ");
            }

            // After stop(), workers may still be finishing, so this blocks until each task
            // callback has returned.
            for (uint set = 0; set < mTotalThreads; set++)
            {
                Logger.Instance.Debug("ThreadPoolUtil::WaitForConsumers:EtlParse  Wait for consumer : " + set + "of total:" + mTotalThreads);
                mThreadInfo[set].doneEvent.WaitOne();
            }
            // A final report after every worker is done gives the complete event total.
            updateThreadStatus();
            mCallBackStatusUpdate(mStatusMsg);
            Logger.Instance.Debug("ThreadPoolUtil::WaitForConsumers: Exit ");
        }

        /// <summary>
        /// Asks each consumer to stop and releases the polling loop without waiting for the
        /// threads; WaitForConsumers does that waiting.
        /// </summary>
        public void stop()
        {
            Logger.Instance.Debug("ThreadPoolUtil::Stop: Enter");

            for (uint set = 0; set < mTotalThreads; set++)
            {
                Logger.Instance.Debug("Stop: EtlParse  Wait for consumer : " + set + "of total:" + mTotalThreads);
                mThreadInfo[set].consumer.Stop();
            }

            mStopEvent.Set();
            Logger.Instance.Debug("ThreadPoolUtil::Stop: Exit, thread pool stop tracing done");
        }
    }

    #endregion
}
