/*
 * Runs once at startup to check that downloaded content is intact before the next scene loads.
 * Awake locks landscape rotation, keeps one instance, creates the library folder and reads the
 * base version and asset-bundle revision from Resources. Start clears Unity's asset cache when the
 * base version has changed, then starts a worker thread. That thread hashes every file listed in
 * content.json and publishes progress and a result through fields shared under LockObject and
 * Interlocked. Update polls those fields on the main thread to fill the progress bar, then either
 * loads the next scene or shows the failure labels and button.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Ionic.Zlib;

/// <summary>
/// 启动程序
/// </summary>
public class Launcher : MonoBehaviour
{
    /// <summary>
    /// Used as Operator when the BaseVersion text asset is missing or does not match the expected
    /// format.
    /// </summary>
    public const string DefaultOperator = "default";
    public const bool PrettyFormat = false;
    private const string LastBaseVersionKey = "LastBaseVersion";

    public GameObject UICamera;
    public GameObject CtrlRoot;
    public GameObject CtrlBackground;
    public UILabel CtrlLabel;
    public GameObject CtrlProgressNode;
    public UISprite CtrlProgress;
    public GameObject CtrlDeleteBtn;

    public UILabel CtrlVersion;
    private UILabel CtrlCheckSum;
    private UILabel CtrlOutOfDate;
    private UILabel CtrlDamaged;

    /// <summary>
    /// 单件引用
    /// </summary>
    public static Launcher Instance { get; private set; }

    /// <summary>
    /// 运行库目录
    /// </summary>
    public static string LibraryPath { get; private set; }

    /// <summary>
    /// 资源目录
    /// </summary>
    public static string ContentPath { get { return Path.Combine(LibraryPath ?? string.Empty, "content"); } }

    /// <summary>
    /// 资源信息文件
    /// </summary>
    public static string ContentInfoPath { get { return Path.Combine(LibraryPath ?? string.Empty, "content/content.json"); } }

    /// <summary>
    /// 基础版本号
    /// </summary>
    public static int BaseVersionInt { get; private set; }

    /// <summary>
    /// 基础版本
    /// </summary>
    public static string BaseVersion { get; private set; }

    /// <summary>
    /// 基版本号(X.X.X.[Revision])
    /// </summary>
    public static int BaseRevision { get; private set; }

    /// <summary>
    /// assetbundle版本号
    /// </summary>
    public static int BaseABRevision { get; private set; }

    public static string BaseDescription { get; private set; }

    public static string Operator { get; private set; }

    //平台登陆或者独立登陆
    public static bool LoginPlatform = true;


    private void Awake()
    {
        Screen.autorotateToLandscapeLeft = true;
        Screen.autorotateToLandscapeRight = true;
        Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToPortrait = false;
        Screen.orientation = ScreenOrientation.AutoRotation;

        
        // A second Launcher disables itself, so its Start and Update never run. Its OnDisable
        // leaves the check state alone, because Instance is not it.
        if (Instance == null)
        {
            Instance = this;
            // Must exist before CheckContent starts the worker thread, which locks on it while
            // updating CheckedSize and BlockReader.
            LockObject = new object();

            // Labels are found by hierarchy path, so renaming any of these objects makes
            // GetComponent throw and stops Awake here.
            CtrlCheckSum = GameObject.Find("UIRoot(Update)/Progress/Center/Label(CheckSum)").GetComponent<UILabel>();
            CtrlOutOfDate = GameObject.Find("UIRoot(Update)/Progress/Center/Label(OutOfDate)").GetComponent<UILabel>();
            CtrlDamaged = GameObject.Find("UIRoot(Update)/Progress/Center/Label(Damaged)").GetComponent<UILabel>();

            CtrlOutOfDate.enabled = false;
            CtrlDamaged.enabled = false;

            CreateLibrary();

            LoadBaseVersion();

            LoadBaseABRevision();

            Debug.Log(string.Format(
                "version: {0}  description: {1}  base[revision: {2}  assetbundle: {3}  verint: {4:x}]"
                , BaseVersion
                , BaseDescription
                , BaseRevision
                , BaseABRevision
                , BaseVersionInt
            ));

            var text = string.Format("{0}(Base) {1}", BaseVersion ?? "unknow", BaseDescription ?? "unknow");
            CtrlVersion.text = text;
            // Clicking the button loads the next scene without verified content. Update shows the
            // button only after a failed check.
            UIEventListener.Get(CtrlDeleteBtn).onClick += (go) =>
            {
                GotoNext();
            };
        }
        else
        {
            enabled = false;
            Debug.LogError("Launcher单件重复！");
        }
    }

    IEnumerator Start()
    {
        // The cache is cleared on first run (no stored key) or whenever the base version differs,
        // and the new version is stored only after cleaning is attempted.
        string lastVersion = PlayerPrefs.GetString(LastBaseVersionKey);
        if (string.IsNullOrEmpty(lastVersion) || lastVersion != BaseVersion)
        {
            Debug.Log(string.Format("[asset] clear cache: last[{0}]  current[{1}]", lastVersion ?? string.Empty, BaseVersion));

            // Waits one frame at a time until Unity's cache can be used, because CleanCache
            // depends on that.
            while (!Caching.ready)
            {
                yield return null;
            }
            if (!Caching.CleanCache())
                Debug.LogError("[asset] failed.");

            PlayerPrefs.SetString(LastBaseVersionKey, BaseVersion);
        }

        CheckContent();
    }

    private void Update()
    {
        // Comparing with 0 and writing 0 is an atomic read of CheckResult. The value 0 is
        // ContentStatus.InChecking.
        if (0 == Interlocked.CompareExchange(ref CheckResult, 0, 0))
        {
            // Progress is finished files plus the bytes read so far through the current file's
            // reader, capped at SumSize. For example, with SumSize 1000, CheckedSize 600 and 500
            // read, the bar shows 1000/1000.
            var size = 0L;
            lock (LockObject)
                size = Math.Min(CheckedSize + (BlockReader != null ? BlockReader.SumReadSize : 0), SumSize);
            // Max(SumSize, 1) avoids dividing by zero before the worker has summed the file sizes,
            // so the bar reads 0.
            CtrlProgress.fillAmount = (float)(size / (double)Mathf.Max(SumSize, 1));
        }
        else if (!InShowResult)
        {
            // Set before acting, so the result is handled in only one frame.
            InShowResult = true;
            if ((int)ContentStatus.Successed == CheckResult)
            {
                GotoNext();
            }
            else
            {
                CtrlCheckSum.enabled = false;
                switch (CheckResult)
                {
                    // Fail, Cancel and any unexpected value all show the damaged label.
                    case (int) ContentStatus.Fail:
                    default:
                        CtrlDamaged.enabled = true;
                        break;
                    case (int) ContentStatus.OutOfDate:
                        CtrlOutOfDate.enabled = true;
                        break;
                }
                CtrlDeleteBtn.SetActive(true);
                CtrlProgressNode.SetActive(false);
            }
        }
    }

    private void OnDisable()
    {
        if(Instance==this)
        {
            // Makes the worker stop after its current file. SetCheckResult then keeps Cancel,
            // because it only replaces InChecking.
            Interlocked.Exchange(ref CheckResult, (int)ContentStatus.Cancel);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    #region version

    private static void LoadBaseVersion()
    {
        TextAsset textasset = Resources.Load<TextAsset>("BaseVersion");
        // The regex is anchored without Multiline, so the whole asset must be that one line, with
        // at most a trailing newline.
        if (textasset)
        {
            // version=[0.0.1]  revision=[0]  description=[划破苍穹] operator=[default]
            var m = Regex.Match(textasset.text, @"^version=\[([\d\.]+)]\s+revision=\[(\d+)]\s+description=\[([^\]]*)]\s+operator=\[([^\]]*)]$", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                BaseVersion = string.Format("{0}.{1}", m.Groups[1].Value, m.Groups[2].Value);
                BaseVersionInt = ToVersionInt(BaseVersion);
                BaseRevision = int.Parse(m.Groups[2].Value);
                BaseDescription = m.Groups[3].Value;
                Operator = m.Groups[4].Value;
                return;
            }
        }

        // Fallback values when the asset is missing or its text does not match.
        BaseVersionInt = 0;
        BaseVersion = "?.?.?.?????";
        BaseRevision = 0;
        BaseDescription = string.Empty;
        Operator = DefaultOperator;
    }

    public static int ToVersionInt(string version)
    {
        var verarr = version.Split('.');
        var verint = 0;
        for (var i = 0; i < Mathf.Min(verarr.Length, 3); ++i)
        {
            uint num = uint.Parse(verarr[i]);
            if (num < 256)
                verint = verint * 256 + (int)num;
            else
                throw new Exception(version);
        }
        return verint;
    }

    private static void LoadBaseABRevision()
    {
        TextAsset txtAssetBundle = Resources.Load<TextAsset>("assetbundle");
        if(txtAssetBundle)
        {
            // Takes the digits after the last whitespace at the end of the text, so "bundle 42"
            // gives 42. If there is no match, BaseABRevision keeps its previous value and only an
            // error is logged.
            var m = Regex.Match(txtAssetBundle.text, @".+\s+(\d+)$");
            if(m.Success)
            {
                BaseABRevision = int.Parse(m.Groups[1].Value);
                return;
            }
        }
        Debug.LogError(DateTime.Now + "\tassetbundle不存在！");
    }

    #endregion

    /// <summary>
    /// 创建运行库
    /// </summary>
    private void CreateLibrary()
    {
        // Errors while creating the folder are only logged, so later reads under ContentPath may
        // fail instead.
        LibraryPath = Path.Combine(Application.persistentDataPath, "Library/");
        try
        {
            if (!Directory.Exists(LibraryPath))
            {
                Directory.CreateDirectory(LibraryPath);
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private void GotoNext()
    {
        Application.LoadLevel("Second");
    }

    private bool InChecking;
    private void CheckContent()
    {
         // This bool guards against starting twice. It is separate from ContentStatus.InChecking.
         if (InChecking) { Debug.LogError("已启动校验！"); return; }
         InChecking = true;

         CtrlProgress.fillAmount = 0;
         // The thread takes an object parameter, and Start() passes null to it.
         new Thread(CheckContentThread) { Priority = System.Threading.ThreadPriority.Highest }.Start();
    }

    private bool InShowResult;
    /// <summary>
    /// Guards CheckedSize and BlockReader, which the worker writes and Update reads.
    /// </summary>
    private object LockObject;
    private volatile int SumCount;
    private volatile int CheckCount;
    private long SumSize;
    private volatile BlockStream BlockReader;
    private long CheckedSize;
    /// <summary>
    /// Holds a ContentStatus value. It is read and changed through Interlocked, or compared
    /// directly by the worker.
    /// </summary>
    private int CheckResult;
    private void CheckContentThread(object _)
    {
        // With no content.json there is nothing to verify, so the check succeeds at once.
        if (!AmazingFileExists(ContentInfoPath))
        {
            SetCheckResult(ContentStatus.Successed);
            return;
        }

        var isOutOfDate = false;
        try
        {
            var json = AmazingReadAllText(ContentInfoPath);
            var jobj = new JSONObject(json, true);
            var cls = jobj["ContentList"];
            if (cls.type != JSONObject.Type.ARRAY)
                throw new Exception("列表类型错误！");

            // The first pass checks that every entry has MD5 and NativePath fields and that every
            // non-empty path exists, and sums the file sizes for the progress bar. Any missing
            // field or file throws into the catch below.
            SumCount = cls.Count;
            var sumSize = 0L;
            for (var i = 0; i < SumCount; ++i)
            {
                var entry = cls.list[i];
                string md5, path;
                if (!JSONHelper.TryGetField(entry, "MD5", out md5) || !JSONHelper.TryGetField(entry, "NativePath", out path))
                    throw new Exception("列表格式错误！" + entry.ToString());

                // Entries with an empty path are skipped in both passes but still counted in
                // SumCount and CheckCount.
                if (string.IsNullOrEmpty(path))
                    continue;

                if (!AmazingFileExists(path))
                    throw new Exception("文件丢失！" + path);

                sumSize += AmazingFileLength(path);
            }
            SumSize = sumSize;

            // The second pass hashes the files in reverse list order.
            for (var j = SumCount - 1; j >= 0; --j)
            {
                CheckCount++;
                var obj = cls.list[j];
                var path = obj["NativePath"].str;
                if (string.IsNullOrEmpty(path))
                    continue;

                var md5 = obj["MD5"].str;
                var filemd5 = ComputeHash(path);

                // The comparison is ordinal, and ComputeHash returns uppercase hex, so a lowercase
                // MD5 in content.json counts as damaged.
                if (md5 != filemd5)
                    throw new Exception("文件损坏！" + path);

                // Checked only after the current file is hashed, so cancelling waits for that file
                // to finish.
                if (CheckResult == (int)ContentStatus.Cancel)
                    return;

                var len = AmazingFileLength(path);
                // Adds the finished file's length and clears the reader in one step, so Update
                // never counts the same bytes twice.
                lock (LockObject)
                {
                    CheckedSize += len;
                    BlockReader = null;
                }
            }

            SetCheckResult(ContentStatus.Successed);
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);

            // Any failure deletes and recreates the whole content folder before the result is
            // reported.
            try
            {
                if (Directory.Exists(ContentPath))
                    Directory.Delete(ContentPath, true);
                Directory.CreateDirectory(ContentPath);
            }
            catch (Exception ex2)
            {
                Debug.LogException(ex2);
            }

            SetCheckResult(isOutOfDate ? ContentStatus.OutOfDate : ContentStatus.Fail);
        }
    }

    /// <summary>
    /// Returns the MD5 as 32 uppercase hex characters: byte 0x0a becomes "0A". The stream is read
    /// through BlockStream in blocks of 4096.
    /// </summary>
    private string ComputeHash(string filepath)
    {
        using (var md5 = new MD5CryptoServiceProvider())
        {
            using (var filestream = AmazingOpenRead(filepath))
            using (var blockreader = new BlockStream(filestream, 4096))
            {
                // Publishes the reader so Update can add its bytes read to the progress while the
                // hash runs.
                lock (LockObject)
                    BlockReader = blockreader;

                var hash = md5.ComputeHash(blockreader);
                var sb = new StringBuilder(32);
                for (var i = 0; i < hash.Length; i++)
                {
                    sb.AppendFormat("{0:X2}", hash[i]);
                }
                return sb.ToString();
            }
        }
    }

    private void SetCheckResult(ContentStatus result)
    {
        // The result is written only if the state is still InChecking. A Cancel already set by
        // OnDisable is kept without logging, and any other earlier value is logged as invalid.
        var r = Interlocked.CompareExchange(ref CheckResult, (int)result, (int)ContentStatus.InChecking);
        if ((int)ContentStatus.InChecking != r && (int)ContentStatus.Cancel != r)
            Debug.LogError("Check状态无效！" + CheckResult);
    }

    #region content status

    [Flags]
    private enum ContentFlags
    {
        /// <summary>
        /// AssetBundle资源
        /// </summary>
        ABResources = 0x00000001,
    }

    private enum Boolean
    {
        False = 0,
        True = 1,
    }

    private enum ContentStatus
    {
        InChecking,
        Successed,
        Fail,
        OutOfDate,
        Cancel,
    }

    #endregion

    #region NOT OS

    public static bool AmazingFileExists(string path)
    {
        if (File.Exists(path))
            return true;
        return false;
    }

    /// <summary>
    /// Tries up to three times. If the third attempt fails, its exception reaches the caller.
    /// </summary>
    public static long AmazingFileLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch
            {
                return new FileInfo(path).Length;
            }
        }
    }

    /// <summary>
    /// Same three-attempt pattern as AmazingFileLength. The caller owns and disposes the returned
    /// stream.
    /// </summary>
    public static Stream AmazingOpenRead(string path)
    {
        try
        {
            return File.OpenRead(path);
        }
        catch (Exception)
        {
            try
            {
                return File.OpenRead(path);
            }
            catch
            {
                return File.OpenRead(path);
            }
        }
    }

    /// <summary>
    /// Same three-attempt pattern. It is used for content.json on the worker thread.
    /// </summary>
    public static string AmazingReadAllText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch
            {
                return File.ReadAllText(path);
            }
        }
    }
    #endregion
}
