/// <summary>
/// Holds six worker pools for the whole process, each created lazily on first access under its own
/// lock so the pools never block one another. Creating a pool raises Notified with it, logs its
/// size, and for four of them subscribes to a setting's Changed event so later changes resize
/// MaxThreads in place instead of creating a new pool. The lazy pool is fixed at two threads.
/// Instance uses double-checked locking on a volatile field so that after the first call readers
/// skip the lock.
/// </summary>
public class NotifyHub
{
    /// <summary>
    /// Volatile so a thread that sees a non-null reference without locking also sees the fully
    /// constructed object.
    /// </summary>
    private static volatile NotifyHub mInstance;
    private static object mInstanceLocker = new object();

    /// <summary>
    /// Raised once per pool, when it is created, from inside that pool's lock; a handler attached
    /// later never hears about pools that already exist.
    /// </summary>
    public event NotifyHandler Notified;

    private WorkerPool mFirstNotice;
    private WorkerPool mSecondNotice;
    private WorkerPool mThirdNotice;
    private WorkerPool mFourthNotice;
    private WorkerPool mFifthNotice;
    private WorkerPool mLazyNotice;

    public static NotifyHub Instance
    {
        get
        {
            if (mInstance == null)
            {
                lock (mInstanceLocker)
                {
                    if (mInstance == null)
                    {
                        mInstance = new NotifyHub();
                    }
                }
            }
            return mInstance;
        }
    }

    private void OnNotified(WorkerPool pool)
    {
        // Copying the delegate first means a handler removed on another thread between the null
        // test and the call cannot cause a NullReferenceException.
        var e = Notified;
        if(e == null)
        {
            return;
        }
        e(pool);
    }

    private object mFirstNoticeLocker = new object();
    private object mSecondNoticeLocker = new object();
    private object mThirdNoticeLocker = new object();
    private object mFourthNoticeLocker = new object();
    private object mFifthNoticeLocker = new object();
    private object mLazyNoticeLocker = new object();

    /// <summary>
    /// Private so the only instance is the one made by Instance.
    /// </summary>
    private NotifyHub()
    {
        
    }

    public WorkerPool FirstNotice
    {
        get
        {
            lock(mFirstNoticeLocker)
            {
                if(mFirstNotice == null)
                {
                    mFirstNotice = new WorkerPool(AppSettings.Instance.RetryCount);
                    OnNotified(mFirstNotice);
                    AppLogger.Instance.InfoFormatNumber(StringTable.a(46025), AppSettings.Instance.RetryCount);
                    // The handler is attached inside the null check, so it is added exactly once
                    // per hub, and it updates the existing pool rather than replacing it.
                    AppSettings.Instance.RetryCountSetting.Changed += new SettingNode.ChangedHandler(UpdateFirstNotice);
                }
                return mFirstNotice;
            }
        }
    }

    public WorkerPool SecondNotice
    {
        get
        {
            lock(mSecondNoticeLocker)
            {
                if(mSecondNotice == null)
                {
                    // Sized from the back-off limit, but no change handler is attached, so this
                    // pool keeps its first size.
                    mSecondNotice = new WorkerPool(AppSettings.Instance.BackoffLimit);
                    OnNotified(mSecondNotice);
                    AppLogger.Instance.InfoFormatNumber(StringTable.a(45968), mSecondNotice.MaxThreads);
                }
                return mSecondNotice;
            }
        }
    }

    public WorkerPool ThirdNotice
    {
        get
        {
            lock (mThirdNoticeLocker)
            {
                if (mThirdNotice == null)
                {
                    mThirdNotice = new WorkerPool(AppSettings.Instance.RetryDelay);
                    OnNotified(mThirdNotice);
                    AppLogger.Instance.InfoFormatNumber(StringTable.a(46013), AppSettings.Instance.RetryDelay);
                    AppSettings.Instance.RetryDelaySetting.Changed += new SettingNode.ChangedHandler(UpdateThirdNotice);
                }
                return mThirdNotice;
            }
        }
    }

    public WorkerPool FourthNotice
    {
        get
        {
            lock(mFourthNoticeLocker)
            {
                if(mFourthNotice == null)
                {
                    mFourthNotice = new WorkerPool(AppSettings.Instance.BackoffLimit);
                    OnNotified(mFourthNotice);
                    AppLogger.Instance.InfoFormatNumber(StringTable.a(45898), AppSettings.Instance.BackoffLimit);
                    AppSettings.Instance.BackoffLimitSetting.Changed += new SettingNode.ChangedHandler(UpdateFourthNotice);
                }
                return mFourthNotice;
            }
        }
    }

    public WorkerPool FifthNotice
    {
        get
        {
            lock(mFifthNoticeLocker)
            {
                if(mFifthNotice == null)
                {
                    mFifthNotice = new WorkerPool(AppSettings.Instance.BackoffLimit);
                    OnNotified(mFifthNotice);
                    AppLogger.Instance.InfoFormatNumber(StringTable.a(45847), AppSettings.Instance.BackoffLimit);
                    AppSettings.Instance.BackoffLimitSetting.Changed += new SettingNode.ChangedHandler(UpdateFifthNotice);
                }
                return mFifthNotice;
            }
        }
    }

    public WorkerPool LazyNotice
    {
        get
        {
            lock(mLazyNoticeLocker)
            {
                if(mLazyNotice == null)
                {
                    mLazyNotice = new WorkerPool(2);
                    OnNotified(mLazyNotice);
                }
                return mLazyNotice;
            }
        }
    }

    private void UpdateFirstNotice()
    {
        // Runs only from the Changed handler, which is attached after mFirstNotice is set, so the
        // field is non-null here; the new limit is read when the change fires.
        mFirstNotice.MaxThreads = AppSettings.Instance.RetryCount;
    }

    private void UpdateThirdNotice()
    {
        mThirdNotice.MaxThreads = AppSettings.Instance.RetryDelay;
    }

    private void UpdateFourthNotice()
    {
        mFourthNotice.MaxThreads = AppSettings.Instance.BackoffLimit;
    }

    private void UpdateFifthNotice()
    {
        mFifthNotice.MaxThreads = AppSettings.Instance.BackoffLimit;
    }

    public delegate void NotifyHandler(WorkerPool pool);
}
