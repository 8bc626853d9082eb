/*
 * Keeps the app's shared state in static fields and stores it as JSON files under one project
 * directory. GetProjectDir works out that directory once and caches it, and the load and save
 * helpers build their paths from it. Loads fall back to built-in defaults when a file is missing
 * or unreadable. Users are held twice: in a dictionary keyed by regId and in a list kept sorted by
 * name, then regId. LoadAllUsers or MakeTestUser must run before SaveUser, because only they
 * create those two collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;

public class Session
{
    public static SystemConfigSchema systemConfig;
    public static float staticWeight;
    public static int battery;

    public static Dictionary<string, UserSchema> usersByRegId; // regId -> userSchema
    /// <summary>
    /// Holds the same user objects as usersByRegId, ordered by CompareUserSchema. Every insert goes
    /// through BinarySearch, which needs that order to stay intact.
    /// </summary>
    public static List<UserSchema> usersSorted;
    public static string selectedUserRegId;

    /// <summary>
    /// The two properties pick the capture size together: 640x480 when the 4:3 flag is set,
    /// otherwise 1920x1080 (16:9). systemConfig must be loaded before either is read.
    /// </summary>
    public static int CameraWidth
    {
        get { return systemConfig.isCameraAspectRatio4Over3 ? 640 : 1920; }
    }
    public static int CameraHeight
    {
        get { return systemConfig.isCameraAspectRatio4Over3 ? 480 : 1080; }
    }

    public static AnalyzeConfigSchema analyzeConfig;
    public static AnalyzePointingSchema analyzePointing;
    public static BalanceConfigBundleSchema balanceConfigBundle;
    public static CogConfigBundleSchema cogConfigBundle;

    public static List<DeviceSchema> devices = new List<DeviceSchema>();

    /// <summary>
    /// Reads systemConfig.json into systemConfig, or falls back to a default-constructed schema.
    /// Whenever the read did not succeed, the finally block writes the current values back to disk.
    /// </summary>
    public static void LoadSystemConfig()
    {
        bool loaded = false;
        try
        {
            string projDir = GetProjectDir();
            string filePath = projDir + "/systemConfig.json";
            // The early return still runs the finally block, so a missing file gets created with
            // default values.
            if (!File.Exists(filePath))
            {
                systemConfig = new SystemConfigSchema();
                return;
            }

            string fileContents = File.ReadAllText(filePath);
            systemConfig = JsonUtility.FromJson<SystemConfigSchema>(fileContents);
            loaded = true;
            Debug.LogFormat("systemConfig loaded");
        }
        catch (Exception e)
        {
            systemConfig = new SystemConfigSchema();
            Debug.LogException(e);
        }
        finally
        {
            // loaded stays false both on the missing-file path and after an exception. In both
            // cases the defaults are saved, so the next start finds a file.
            if (!loaded)
            {
                SaveSystemConfig();
            }
        }
    }

    public static void SaveSystemConfig()
    {
        SaveCustomSchemaToJson<SystemConfigSchema>(systemConfig, "systemConfig.json");
    }

    /// <summary>
    /// Ordinal comparison is case-sensitive and culture-independent, so "Zed" sorts before "adam".
    /// The regId tie-break gives users with the same name a fixed order.
    /// </summary>
    public static int CompareUserSchema(UserSchema x, UserSchema y)
    {
        int cmp = string.CompareOrdinal(x.name, y.name);
        if (cmp != 0) return cmp;

        return string.CompareOrdinal(x.regId, y.regId);
    }

    public static UserSchemaComparer userSchemaComparer = new UserSchemaComparer();

    public class UserSchemaComparer : IComparer<UserSchema>
    {
        /// <summary>
        /// The explicit interface implementation wraps CompareUserSchema so it can be passed to
        /// List.BinarySearch.
        /// </summary>
        int IComparer<UserSchema>.Compare(UserSchema x, UserSchema y)
        {
            return CompareUserSchema(x, y);
        }
    }

    /// <summary>
    /// Creates the user collections if needed and adds one fixed user to both of them. Nothing is
    /// written to disk.
    /// </summary>
    public static void MakeTestUser()
    {
        if (usersByRegId == null)
        {
            usersByRegId = new Dictionary<string, UserSchema>();
        }
        if (usersSorted == null)
        {
            usersSorted = new List<UserSchema>();
        }

        UserSchema user = new UserSchema
        {
            regId = "A00001",
            name = "TEST_USER_NAME",
            pass = "1234",
            gender = 1,
        };

        // Dictionary.Add throws ArgumentException if a user with this regId is already present,
        // for example on a second call.
        usersByRegId.Add(user.regId, user);
        // BinarySearch returns the bitwise complement of the insertion point when there is no
        // match. With names ["Ann", "Cy"], inserting "Bo" returns ~1 = -2, and ~(-2) puts it at
        // index 1.
        int insertedIndex = usersSorted.BinarySearch(user, userSchemaComparer);
        if (insertedIndex < 0)
            usersSorted.Insert(~insertedIndex, user);
    }

    /// <summary>
    /// Reads filename relative to the project directory; filename may include a subfolder. It
    /// returns null when the file is missing or any exception occurs, so callers test for null and
    /// substitute defaults.
    /// </summary>
    public static T LoadCustomSchemaFromJson<T>(string filename) where T : class
    {
        try
        {
            string projDir = GetProjectDir();
            string filePath = projDir + "/" + filename;
            if (!File.Exists(filePath))
            {
                return null;
            }

            string fileContents = File.ReadAllText(filePath);
            return JsonUtility.FromJson<T>(fileContents);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return null;
        }
    }

    /// <summary>
    /// Rebuilds both user collections from the project directory, where each subfolder may hold a
    /// user.json.
    /// </summary>
    public static void LoadAllUsers()
    {
        if (usersByRegId == null)
        {
            usersByRegId = new Dictionary<string, UserSchema>();
        }
        if (usersSorted == null)
        {
            usersSorted = new List<UserSchema>();
        }

        // Clearing first makes a reload replace the earlier set instead of adding to it.
        usersByRegId.Clear();
        usersSorted.Clear();

        try
        {
            string projDir = GetProjectDir();
            // A missing project directory makes GetDirectories throw. The outer catch logs it and
            // leaves both collections empty.
            string[] subDirs = Directory.GetDirectories(projDir);
            for (int iDir = 0; iDir < subDirs.Length; iDir++)
            {
                try
                {
                    string dir = subDirs[iDir];
                    string userUniqueName = Path.GetFileName(dir);
                    string userJsonFile = userUniqueName + "/user.json";
                    // GetDirectories returns full paths. GetFileName takes the last segment, so
                    // the file is looked up as "<folder>/user.json" relative to the project
                    // directory.
                    UserSchema user = LoadCustomSchemaFromJson<UserSchema>(userJsonFile);
                    // When user.json is missing, user is null and this access throws. The empty
                    // catch then skips that folder, as it does any other failure for that entry.
                    if (string.IsNullOrEmpty(user.regId) || string.IsNullOrEmpty(user.name))
                        continue;

                    // A second user with an already-loaded regId makes Add throw. That user is
                    // skipped before it reaches the sorted list.
                    usersByRegId.Add(user.regId, user);
                    int insertedIndex = usersSorted.BinarySearch(user, userSchemaComparer);
                    if (insertedIndex < 0)
                        usersSorted.Insert(~insertedIndex, user);
                }
                catch
                {
                }
            }

            Debug.LogFormat("{0} users loaded", usersSorted.Count);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Loads the analyze, balance and cog bundles, filling each with built-in defaults when it is
    /// absent. analyzePointing is always reset to a new object.
    /// </summary>
    public static void LoadAllConfigBundles()
    {
        analyzeConfig = LoadCustomSchemaFromJson<AnalyzeConfigSchema>("analyzeConfig.json");
        if (analyzeConfig == null)
        {
            // With 90 cm, 170 cm and 5 units per cm, the default points are (-225, -600), (225,
            // -600), (0, 250) and (0, -600). The vertical span from -600 to 250 is 850, which is
            // 170 times 5.
            const float horiLenCm = 90;
            const float vertLenCm = 170;
            const float cmToPixel = 5;
            analyzeConfig = new AnalyzeConfigSchema
            {
                horiLenCm = horiLenCm,
                vertLenCm = vertLenCm,
                points = new Vector2[]
                {
                    new Vector2(-(horiLenCm * cmToPixel * .5f), -600),
                    new Vector2(+(horiLenCm * cmToPixel * .5f), -600),
                    new Vector2(0, +(vertLenCm * cmToPixel - 600)),
                    new Vector2(0, -600f), // relative point; origin point
                }
            };
        }

        analyzePointing = new AnalyzePointingSchema();

        balanceConfigBundle = LoadCustomSchemaFromJson<BalanceConfigBundleSchema>("balanceConfigBundle.json");
        if (balanceConfigBundle == null)
        {
            balanceConfigBundle = new BalanceConfigBundleSchema();
        }
        // This count check is separate from the null check, so a file that loaded with an empty
        // list also gets the six defaults.
        if (balanceConfigBundle.configs.Count == 0)
        {
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Vertical Mode", func = 1, threshold = 0, });
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Dead Lift A.V", func = 0, threshold = 10, });
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Plank A.V", func = 0, threshold = 5, });
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Non A.V", func = 0, threshold = 100, });
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Barbell Curl A.V", func = 0, threshold = 10, });
            balanceConfigBundle.configs.Add(new BalanceConfigItemSchema { name = "Dumbbell Curl A.V", func = 0, threshold = 10, });
        }

        cogConfigBundle = LoadCustomSchemaFromJson<CogConfigBundleSchema>("cogConfigBundle.json");
        if (cogConfigBundle == null)
        {
            cogConfigBundle = new CogConfigBundleSchema();
        }
        // Same pattern as the balance bundle: the defaults apply when the file is absent or its
        // configs list is empty.
        if (cogConfigBundle.configs.Count == 0)
        {
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Vertical Mode", func = 1, zoneX1 = 0, zoneX2 = 0, zoneY1 = 0, zoneY2 = 0, ratioByWeight = 1, });
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Dead Lift Zone", func = 0, zoneX1 = -0.1f, zoneX2 = 0.1f, zoneY1 = -0.2f, zoneY2 = 0.3f, ratioByWeight = 1, });
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Squat Mode", func = 0, zoneX1 = -0.1f, zoneX2 = 0.1f, zoneY1 = -0.3f, zoneY2 = 0.2f, ratioByWeight = 1, });
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Non Zone", func = 0, zoneX1 = -1, zoneX2 = 1, zoneY1 = -1, zoneY2 = 1, ratioByWeight = 1, });
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Barbell Low Zone", func = 0, zoneX1 = -0.2f, zoneX2 = 0.2f, zoneY1 = -0.3f, zoneY2 = 0.5f, ratioByWeight = 1, });
            cogConfigBundle.configs.Add(new CogConfigItemSchema { name = "Kettlebell Swing Zone", func = 0, zoneX1 = -0.2f, zoneX2 = 0.2f, zoneY1 = -0.2f, zoneY2 = 0.2f, ratioByWeight = 1, });
        }
    }
    /// <summary>
    /// Writes schema as indented JSON under the project directory and returns false after logging
    /// any failure.
    /// </summary>
    public static bool SaveCustomSchemaToJson<T>(T schema, string filename)
    {
        try
        {
            string projDir = GetProjectDir();
            string filepath = projDir + "/" + filename;
            // filename can carry a subfolder, such as a user's folder plus user.json. Taking the
            // directory of the full path lets that subfolder be created before the write.
            projDir = Path.GetDirectoryName(filepath);
            if (!Directory.Exists(projDir))
            {
                Directory.CreateDirectory(projDir);
            }

            string contents = JsonUtility.ToJson(schema, true);
            File.WriteAllText(filepath, contents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return false;
        }
    }

    /// <summary>
    /// Requires usersByRegId and usersSorted to exist. Otherwise the access after the write throws,
    /// the catch returns false, and the file stays written.
    /// </summary>
    public static bool SaveUser(UserSchema user)
    {
        try
        {
            // A user without regId or name is rejected before anything is written. LoadAllUsers
            // skips such users too.
            if (string.IsNullOrEmpty(user.regId) || string.IsNullOrEmpty(user.name))
            {
                return false;
            }

            string filename = user.uniqueDirName + "/user.json";
            // The file is written before the in-memory collections change, so a failed write
            // leaves both collections as they were.
            if (!SaveCustomSchemaToJson<UserSchema>(user, filename))
            {
                return false;
            }

            // The indexer, unlike Add, replaces an existing entry with the same regId. The sorted
            // list is searched by name and regId, so the earlier entry is taken out first and a
            // renamed user is inserted at its new position.
            UserSchema earlier;
            if (usersByRegId.TryGetValue(user.regId, out earlier))
                usersSorted.Remove(earlier);
            usersByRegId[user.regId] = user;
            int insertedIndex = usersSorted.BinarySearch(user, userSchemaComparer);
            if (insertedIndex < 0)
                usersSorted.Insert(~insertedIndex, user);

            return true;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return false;
        }
    }

    /// <summary>
    /// Cached external storage root. It stays null if the JNI lookup fails, so the next call tries
    /// again.
    /// </summary>
    static string _sdCardRoot = null;
    static string GetSDCardRootDir()
    {
        if (_sdCardRoot == null)
        {
            Util.LogMethod(1);
            try
            {
                // Calls Environment.getExternalStorageDirectory() through JNI to get a File, then
                // calls its getPath() and converts the Java string to a C# string.
                AndroidJavaClass jclassEnvironment = new AndroidJavaClass("android.os.Environment");
                IntPtr m_Method_getExternalStorageDirectory = AndroidJNI.GetStaticMethodID(jclassEnvironment.GetRawClass(), "getExternalStorageDirectory", "()Ljava/io/File;");
                IntPtr obj_file = AndroidJNI.CallStaticObjectMethod(jclassEnvironment.GetRawClass(), m_Method_getExternalStorageDirectory, new jvalue[0]);
                IntPtr cls_File = AndroidJNI.GetObjectClass(obj_file);
                IntPtr m_getPath = AndroidJNI.GetMethodID(cls_File, "getPath", "()Ljava/lang/String;");
                IntPtr retStr = AndroidJNI.CallObjectMethod(obj_file, m_getPath, new jvalue[0]);
                _sdCardRoot = AndroidJNI.GetStringUTFChars(retStr);
                // Frees the JNI local references to the File object and the path string.
                AndroidJNI.DeleteLocalRef(obj_file);
                AndroidJNI.DeleteLocalRef(retStr);
                Debug.Log("_sdCardRoot = " + _sdCardRoot);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        return _sdCardRoot;
    }

    private static string _projectDir = null;
    /// <summary>
    /// Computed once and cached. On Android the folder is SmartPlate under the external storage
    /// root; on other platforms it is Application.persistentDataPath.
    /// </summary>
    public static string GetProjectDir()
    {
        if (_projectDir == null)
        {
            Util.LogMethod(1);

            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    _projectDir = GetSDCardRootDir() + "/SmartPlate";
                    break;

                default:
                    _projectDir = Application.persistentDataPath;
                    break;
            }
        }

        return _projectDir;
    }

    private static string _cameraRecordDir = null;
    public static string GetCameraRecordDir()
    {
        if (_cameraRecordDir == null)
        {
            _cameraRecordDir = GetProjectDir() + "/Record";
        }
        return _cameraRecordDir;
    }

    private static string _cameraRecordZipDir = null;
    public static string GetCameraRecordZipDir()
    {
        if (_cameraRecordZipDir == null)
        {
            _cameraRecordZipDir = GetProjectDir() + "/RecordSequence";
        }
        return _cameraRecordZipDir;
    }

    /// <summary>
    /// Matches names of exactly 13 characters: "frame", four digits, ".bmp" (5 + 4 + 4). The prefix
    /// and suffix are matched without regard to case. "frame0042.bmp" matches; "frame42.bmp" (11
    /// characters) does not.
    /// </summary>
    public static bool IsCameraRecordFrameFile(string filePath)
    {
        string filename = Path.GetFileName(filePath);
        if (filename.Length == 13 && filename.StartsWith("frame", StringComparison.OrdinalIgnoreCase) && filename.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
        {
            bool isDigits = true;
            // Indices 5 to 8 are the four characters between the prefix and the extension.
            for (int i = 5; i <= 8; i++)
            {
                char c = filename[i];
                if (c < '0' || c > '9')
                {
                    isDigits = false;
                    break;
                }
            }
            return isDigits;
        }
        return false;
    }
    /// <summary>
    /// Removes only the recorded frame images from the record folder; any other files are left in
    /// place. A missing folder is not an error.
    /// </summary>
    public static void ClearCameraRecordDir()
    {
        string dir = GetCameraRecordDir();
        if (!Directory.Exists(dir))
            return;

        var files = Directory.GetFiles(dir);
        foreach (var filePath in files)
        {
            if (IsCameraRecordFrameFile(filePath))
                File.Delete(filePath);
        }
    }

    /// <summary>
    /// On Android returns the persistent data path; elsewhere returns the folder that contains
    /// Application.dataPath.
    /// </summary>
    public static string GetUnitySnapDir()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.Android:
                return Application.persistentDataPath;

            default:
                return Path.GetDirectoryName(Application.dataPath);
        }
    }
}
