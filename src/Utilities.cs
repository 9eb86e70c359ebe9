using UnityEngine;
using System;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Princess.Game.Asset;
using Princess.Game.Server;
using Princess.Game.Data;
using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Princess.Game.Data.QuestTasks;
using Princess.Game.Events;
using Princess.Game.Floaters;
using Princess.Game.Server.Utils;
using Princess.Game.Server.Veltanor;
using Princess.Utils.Diagnostics;

/** Project-wide utility static methods. */
public class Utilities
{
    static private RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider();
    static char[] pathSeparators = { '/', '\\' };

    /// <summary>
    /// Each byte becomes two lowercase hex digits, so the result is always twice as long as the
    /// input array; an empty array gives an empty string.
    /// </summary>
    static string ByteArrayToString(byte[] ba)
    {
        System.Text.StringBuilder hex = new System.Text.StringBuilder(ba.Length * 2);
        foreach (byte b in ba)
            hex.AppendFormat("{0:x2}", b);
        return hex.ToString();
    }

    /// <summary>
    /// Creates a random string with the given number of bytes.
    /// </summary>
    /// <param name="bytes">How many bytes of data to use.</param>
    /// <returns>The string created.</returns>
    static public string CreateSecureRandomString(int bytes)
    {
        byte[] data = new byte[bytes];
        rngCsp.GetBytes(data);
        return ByteArrayToString(data);
    }

    /** Finds a child object with the given name in all levels of the hierarchy. */
    static public Transform FindChildRecursive(Transform xform, string childName)
    {
        // GetComponentsInChildren includes the starting transform itself, so a root whose name
        // matches is returned before any child.
        Transform[] children = xform.GetComponentsInChildren<Transform>();

        // Return the first child in the list that has the same name.
        foreach (var child in children)
        {
            if (child.name == childName)
                return child;
        }

        return null;
    }

    /// <summary>
    /// <para>Returns multiple random values from an IEnumerable list.</para>
    /// </summary>
    /// <param name="n">The max number of values to get.</param>
    /// <param name="list">The list to select values from.</param>
    public static T[] RandomFromList<T>(int n, IEnumerable<T> list)
    {
        // Reservoir sampling over a single pass: the first n items fill the array, and each later
        // item may replace a random slot. The list can be any length and is read once.
        T[] picks = new T[n];
        int numPicked = 0; // The number of elements we have recorded in picks
        int numProcessed = 0; // The number of elements in the list that we have reviewed
        foreach (var l in list)
        {
            if (numProcessed < n)
            {
                // We still have space in our array to store the object right away
                picks[numProcessed] = l;
                ++numPicked;
            }
            else
            {
                // Since we have filled up the array already, we must start overwriting values with
                // Randomly generated values. This may or may not result in us overwriting real values
                // already filled so we count how many valid values are saved.

                int j = UnityEngine.Random.Range(0, numProcessed + 1);
                if (j < n)
                {
                    picks[j] = l;
                }
            }
            numProcessed++;
        }

        // numPicked stops growing once n items are stored, so this throws only when the source
        // held fewer than n items. With n of 0 it never throws and returns an empty array.
        if (numPicked < n)
        {
            throw new InvalidOperationException("Source list has fewer entries than requested!");
        }

        return picks;
    }

    /// <summary>Given a filepath, creates the path of directories so that it exists.</summary>
    static public void EnsureFilePathExists(string filepath)
    {
        // Everything after the last slash or backslash is taken as the file name. A path with no
        // separator is treated wholly as a directory name.
        var i = filepath.LastIndexOfAny(pathSeparators);
        var path = i != -1 ? filepath.Substring(0, i) : filepath;
        // The path is resolved against the process working directory, not an absolute root; use
        // EnsureAbsoluteFilePathExists for absolute paths.
        var assetsFilePath = Directory.GetCurrentDirectory();
        assetsFilePath += '/';
        assetsFilePath += path;
        Directory.CreateDirectory(assetsFilePath);
    }

    /** Ensures a path exists by creating it, including all parts. */
    static public void EnsurePathExists(string path)
    {
        var assetsPath = Directory.GetCurrentDirectory();
        assetsPath += '/';
        assetsPath += path;
        Directory.CreateDirectory(assetsPath);
    }

    static public void EnsureAbsolutePathExists(string path)
    {
        Directory.CreateDirectory(path);
    }

    static public void EnsureAbsoluteFilePathExists(string filepath)
    {
        var i = filepath.LastIndexOfAny(pathSeparators);
        var path = i != -1 ? filepath.Substring(0, i) : filepath;
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless UNITY_IOS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_IOS")]
    static public void MarkFileAsNoBackup(string path)
    {
    }

    /// <summary>
    /// Do a file write without trying to get picked up for backup.
    /// </summary>
    /// <param name="path"></param>
    /// <param name="bytes"></param>
    static public void WriteAllBytesWithoutBackup(string path, byte[] bytes)
    {
        File.WriteAllBytes(path, bytes);
    }

    static public void WriteAllTextWithoutBackup(string path, string contents)
    {
        File.WriteAllText(path, contents);
    }

    /// <summary>
    /// Projects a point in screen space to the plane defined by Vector3.zero and Vector3.up.
    /// note: y will be 0 when finished;
    /// </summary>
    static public void ScreenPointToGroundPlane(Camera camera, Vector3 screenPoint, out Vector3 outPoint, out float dist)
    {
        Vector3 start = camera.transform.position;
        Ray ray = camera.ScreenPointToRay(screenPoint);
        PointToGroundPlane(start, ray.direction, out outPoint, out dist);
    }

    static public Vector3 ScreenPointToGroundPlane(Camera camera, Vector3 screenPoint)
    {
        Vector3 ground;
        float dist;
        ScreenPointToGroundPlane(camera, screenPoint, out ground, out dist);
        return ground;
    }

    static public void ViewportToGroundPlane(Camera camera, Vector3 viewportPoint, out Vector3 outPoint, out float dist)
    {
        Vector3 start = camera.transform.position;
        Ray ray = camera.ViewportPointToRay(viewportPoint);
        PointToGroundPlane(start, ray.direction, out outPoint, out dist);
    }

    static public void PointToGroundPlane(Vector3 start, Vector3 direction, out Vector3 outPoint, out float dist)
    {
        Vector3 p = start;
        Vector3 d = direction;
        Vector3 planePoint = Vector3.zero;
        Vector3 n = Vector3.up;
        // Ray-plane intersection with the y = 0 plane, giving dist = -start.y / direction.y. A ray
        // parallel to the ground gives a division by zero, so dist comes out infinite or NaN. A
        // ray pointing away from the ground gives a negative dist.
        dist = Vector3.Dot(planePoint - p, n) / Vector3.Dot(d, n);
        outPoint = p + dist * d;
    }

    static public float ScreenDpi
    {
        // Screen.dpi reports 0 when the platform cannot tell, so 200 is used instead so that later
        // divisions stay finite.
        get { return (Screen.dpi == 0) ? 200 : Screen.dpi; }
    }

    /** 
     * Converts an integer number of seconds into a formatted string of HMS.
     */
    static public string ConvertSecondsToHMSFormat(int seconds)
    {
        // An input of 0 or below gives an empty string. Units that are zero are dropped, e.g. 3605
        // gives "1h 5s".
        string ret = String.Empty;

        if (seconds >= 3600)
        {
            // Hours
            int hours = seconds / 3600;
            ret += hours + "h ";
            // Subtract the hours we just took out.
            seconds -= hours * 3600;
        }

        if (seconds >= 60)
        {
            // Minutes
            int minutes = seconds / 60;
            ret += minutes + "m ";
            // Subtract the minutes we've already taken out
            seconds -= minutes * 60;
        }

        if (seconds > 0)
        {
            // The rest must be seconds
            ret += seconds + "s";
        }

        return ret;
    }

    /** Makes a compact time string. */
    static public string FormatTimeCompact(int timeInSeconds)
    {
        // TimeSpan.Hours wraps at 24, so whole days are dropped. Seconds alone are shown only
        // when hours and minutes are both zero; e.g. 3605 gives "1:00:05".
        TimeSpan t = TimeSpan.FromSeconds(timeInSeconds);
        int hours = t.Hours;
        int minutes = t.Minutes;
        int seconds = t.Seconds;

        if (hours == 0 && minutes == 0) return string.Format("{0:00}", seconds);
        if (hours == 0) return string.Format("{0:00}:{1:00}", minutes, seconds);
        return string.Format("{0:0}:{1:00}:{2:00}", hours, minutes, seconds);
    }

    static public string FormatTimeShort(int timeInSeconds)
    {
        string hourFormat = Service.Get<StringData>().GetString("str_ui_hours_short");
        string minuteFormat = Service.Get<StringData>().GetString("str_ui_minutes_short");
        string secondFormat = Service.Get<StringData>().GetString("str_ui_seconds_short");

        TimeSpan t = TimeSpan.FromSeconds(timeInSeconds);
        int days = t.Days;
        int hours = t.Hours;
        int minutes = t.Minutes;
        int seconds = t.Seconds;

        string returnString = string.Empty;

        // Days are folded back into hours so that spans over a day are not cut short; e.g. 90000 s
        // gives 25 hours.
        if (days > 0)
        {
            hours += (days * 24);
        }

        if (hours > 0)
        {
            returnString += string.Format("{0:0}{1} ", hours, hourFormat);
        }

        if (minutes > 0)
        {
            returnString += string.Format("{0:0}{1} ", minutes, minuteFormat);
        }

        // && binds tighter than ||. Seconds are shown only when there are no hours, and are always
        // shown when hours and minutes are both zero, so 0 gives "0s " and not an empty string.
        if (seconds > 0 && hours == 0 || hours == 0 && minutes == 0)
        {
            returnString += string.Format("{0:0}{1} ", seconds, secondFormat);
        }

        return returnString;
    }

    static public string FormatTimeLargestMeasurementOnly(int timeInSeconds)
    {
        // Days are folded into hours through TotalHours, so 86400 s gives 24 hours.
        TimeSpan t = TimeSpan.FromSeconds(timeInSeconds);
        int hours = (int)t.TotalHours;
        int minutes = t.Minutes;
        int seconds = t.Seconds;

        string returnString = string.Empty;

        if (hours > 0)
        {
            string hourFormat = Service.Get<StringData>().GetString("str_ui_hours_short");
            returnString = string.Format("{0:0}{1} ", hours, hourFormat);
        }
        else if (minutes > 0)
        {
            string minuteFormat = Service.Get<StringData>().GetString("str_ui_minutes_short");
            returnString = string.Format("{0:0}{1} ", minutes, minuteFormat);
        }
        else
        {
            string secondFormat = Service.Get<StringData>().GetString("str_ui_seconds_short");
            returnString = string.Format("{0:0}{1} ", seconds, secondFormat);
        }

        return returnString;
    }

    /** Makes an efficient time format. */
    static public string FormatTimeFull(float timeInSeconds)
    {
        TimeSpan t = TimeSpan.FromSeconds(timeInSeconds);
        int hours = t.Hours;
        int minutes = t.Minutes;
        int seconds = t.Seconds;
        // millis is the remainder after the seconds; e.g.
        // 1.5 s prints 500 ms.
        int millis = t.Milliseconds;

        return string.Format("{0:0}h:{1:00}m:{2:00}s:{3:000}ms", hours, minutes, seconds, millis);
    }

    static public long GetTimeDifferenceSafe(ulong timeA, ulong timeB)
    {
        ulong deltaTime;

        if (timeA > timeB)
        {
            deltaTime = timeA - timeB;
        }
        else
        {
            deltaTime = timeB - timeA;
        }

        // The magnitude is checked for fitting in a long before the signed result is formed;
        // larger gaps log an error and give 0.
        if (deltaTime > long.MaxValue)
        {
            Log.Error("Attempted to get time difference but delta time {1} is too large.", deltaTime);
            return 0;
        }

        // timeA - timeB wraps as ulong when timeA < timeB, and the cast to long turns it back into
        // the signed negative difference.
        return (long)(timeA - timeB);
    }

    static public ulong GetModifiedTimeSafe(ulong time, long modifier)
    {
        ulong result = time;

        if (modifier >= 0)
        {
            result += (ulong)modifier;
        }
        else
        {
            // long.MinValue cannot be negated and stays negative; its cast to ulong still equals
            // its magnitude.
            modifier = -modifier;

            // Subtracting below zero clamps the result to 0 rather than wrapping. Adding a
            // positive modifier has no clamp.
            if (result < (ulong)modifier)
                result = 0;
            else
                result -= (ulong)modifier;
        }

        return result;
    }

    /** Performs a safe game shutdown. */
    static public void ShutdownGame()
    {
        // Services are reset before logging is reset, so errors raised during the service reset
        // can still be logged.
        Service.ResetAll();

        // Reset logging.
        Log.Reset();
        // Unload unused asset bundles
        Resources.UnloadUnusedAssets();
        // Allow .NET to have an opportunity to clean up its mess.
        System.GC.Collect();
    }

    /** Restarts the game. Keeps as much Unity state as possible. */
    static public void ReloadGame()
    {
        ShutdownGame();
        // Scene 0 in the build settings is reloaded only at runtime; in edit mode only the
        // shutdown runs.
        if (Application.isPlaying == true)
        {
            // Reloads the scene.
            UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        }
    }

    /** Gracefully quit the game. */
    static public void QuitGame()
    {
        SaveDataManager saveDataManager = Service.Get<SaveDataManager>();
        if (saveDataManager != null)
        {
            // Save all pending save data before quitting.
            saveDataManager.SavePlayerData();
        }

        if (Application.isPlaying)
        {
            // Loads the quit scene.
            UnityEngine.SceneManagement.SceneManager.LoadScene("QuitGame");
        }
    }
    
    /** Performs a game reset. */
    static public void ResetGame()
    {
        // Cached files and app data are cleared before the reload, so the reloaded scene starts
        // from empty local state.
        AssetManager.ClearCacheFiles();
        ANDIHelper.ClearAppData();
        ReloadGame();
    }

    static public string VersionString()
    {
        return string.Format("m:{0} v:{1} {2}", Service.Get<AssetManager>().ManifestVersion, "1.9.3.231979", ServerVersionString());
    }

    static public string ServerURLString()
    {
        return Service.Get<IServerAPI>().ServerURLMessage;
    }

    static public string ServerVersionString()
    {
        // This checks for the concrete ServerAPI type, while the version is read through
        // IServerAPI.
        if (Service.IsSet<ServerAPI>() == false)
        {
            return "[s:n]";
        }

      return Service.Get<IServerAPI>().Version;
    }

    /** Gets the assset name to load this building with. */
    static public string GetEntityAssetName(EntityItem item)
    {
        string buildingFolder = "Art/Prefab/Entity/";

        if (item is ChunkItem)
        {
            buildingFolder = "Art/Prefab/Chunk/";
        }

        if (item.AlternateArtEnabled)
        {
            return buildingFolder + item.InWorldArtAlternate;
        }
        else
        {
            return buildingFolder + item.InWorldArt;
        }
    }

    static public string GetSoundEntityAssetName(EntityItem item)
    {
        string buildingFolder = "Audio/Building Sound Prefabs/";

        return buildingFolder + item.BuildingSound;
    }

    /// <summary>
    /// Values of the character animator's "state" integer.
    /// </summary>
    public enum CharAnimState
    {
        Idle = 0,
        Walk = 1
    }

    static public int GetCharacterAnimatorState(Animator animator)
    {
        if (animator == null || animator.isInitialized == false)
            return 0;

        return animator.GetInteger("state");
    }

    /** Sets the character animator state, -1 to not kill state. */
    static public void SetAnimationState(Animator animator, int state, string forcePlayNowClipName, TaskItem.Instance taskToSyncAgainst, float speed)
    {
        if (animator == null)
            return;
        // The retry is scheduled every 0.1 s until the animator is initialized, with no limit on
        // the number of tries.
        if (animator.isInitialized == false)
        {
            // If we aren't initialized, try again shortly and early out.
            Service.Get<GameEvents>().StartTimedEvent(0.1f, () => { SetAnimationState(animator, state, forcePlayNowClipName, taskToSyncAgainst, speed); });
            return;
        }

        // Always set the state.
        animator.SetInteger("state", state);
        if (state == 0)
        {
            // The idle state (0) gets a random speed between 0.75 and 1.25 so that idle characters
            // do not animate in step; the speed argument is ignored in this case.
            animator.speed = UnityEngine.Random.Range(.75f, 1.25f);
        }
        else
        {
            animator.speed = speed;
        }

        // Sync against quest tasks.
        if (taskToSyncAgainst != null)
        {
            bool isInState = true;
            float normalizedTime = 0.0f;
            // The task supplies the time on layer 0 at which each task clip starts, so the
            // character lines up with the task's progress.
            isInState = taskToSyncAgainst.GetNormalizedAnimationTime(out normalizedTime);

            if (taskToSyncAgainst.HasDelayOutStarted)
            {
                // When the task is winding down, the state parameter is reset to 0 so that the
                // controller leaves task_out for idle.
                animator.SetInteger("state", 0);
                animator.Play("task_out", 0, normalizedTime);
            }
            else if (isInState)
            {
                animator.Play("task_in", 0, normalizedTime);
            }
            else
            {
                animator.Play("task_loop", 0, normalizedTime);
            }
        }

        // Play clip now.
        if (string.IsNullOrEmpty(forcePlayNowClipName) == false)
        {
            animator.Play(forcePlayNowClipName);
        }
    }

    static public float GetAnimationClipLength(Animator anim, string clipName)
    {
        if (anim == null)
        {
            return 0;
        }

        RuntimeAnimatorController rac = anim.runtimeAnimatorController;
        if (rac == null)
        {
            return 0;
        }

        float runLength = 0.0f;
        for (int i = 0; i < rac.animationClips.Length; ++i)
        {
            AnimationClip ac = rac.animationClips[i];
            if (ac.name == clipName)
            {
                return GetAnimationClipLength(ac);
            }
        }

        // When no clip matches the name, the result is 0, the same as for a null animator or
        // controller.
        return runLength;
    }

    /** Returns the length of an animation clip, handling nulls gracefully. */
    static public float GetAnimationClipLength(AnimationClip clip)
    {
        if (clip == null)
        {
            return 0.0f;
        }

        return clip.length;
    }

    // Returns true when the device is considered a tablet
    static public bool IsTablet()
    {
        float dpi = ScreenDpi;
        float wi = (float)Screen.width / dpi;
        float hi = (float)Screen.height / dpi;
        // This is the squared diagonal in inches, with no square root taken, so the test compares
        // against 6 squared.
        float diag = Mathf.Pow(wi, 2.0f) + Mathf.Pow(hi, 2.0f);
        // diag will be sqrt(1366 ** 2 + 768 ** 2) / 326 for a 2012 iPad
        // diag will be sqrt(320 ** 2 + 480 ** 2) / 163 for a 2008 iPhone

        //647 & 640 on a Samsung Galaxy
        return diag >= 6.0f * 6.0f; // ipad 3 shows as 9.4807 ; iphone shows as 3.6084
    }

}
