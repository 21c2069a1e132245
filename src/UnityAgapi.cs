/*
 * Initializes a native detection library under a license, then runs its frame detection on a
 * background task and relays the results on the main thread. Init looks for an XML license key on
 * Android storage and then in Unity Resources. It passes the key, an app identifier and the device
 * identifier to Agapi.Init in turn, and CheckLicenseError turns any nonzero code into an
 * exception. Detect hands a frame to a worker that fills detectionEvents and sets isDone, and
 * Update fires those events once. Update also samples the gyro, clearing the native M001 depth
 * path registrations while the head turns fast and restoring them from a local count once motion
 * settles.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Linq;

namespace Melreren
{
    public class UnityAgapi : Agapi
    {
        private const string LICENSE_RESOURCE_NAME = "License";
        private const string LICENSE_XML_ATRIBUTE = "name";
        /// <summary>
        /// The key is taken from a string element whose name attribute equals this value; see
        /// GetLicenseFromString.
        /// </summary>
        private const string LICENSE_XML_ATRIBUTE_VALUE = "melreren_sdk_license_key";

        /// <summary>
        /// Created lazily by the Instance getter; the constructor is private, so that getter is the
        /// only way to obtain an object.
        /// </summary>
        private static UnityAgapi instance;

        public static readonly Matrix4x4 BASE_MATRIX = new Matrix4x4(
            new Vector4(1, 0, 0, 0),
            new Vector4(0, -1, 0, 0),
            new Vector4(0, 0, 1, -1),
            new Vector4(0, 0, 0, 0));

        /// <summary>
        /// Set by Detect before the worker starts and read by Run on that worker.
        /// </summary>
        private Frame frame;
        /// <summary>
        /// Written by the worker in Run, then read and cleared on the main thread by OnFinished;
        /// Run publishes it by setting isDone afterwards through the locked setter.
        /// </summary>
        private AgapiNative.Event[] detectionEvents;

        /// <summary>
        /// Each Detect copies it from mTokenSource, so Abort cancels the token the running task was
        /// started with.
        /// </summary>
        private CancellationToken token;

        // note: access to mIsDone and mIsRunning must be synchronised with mHandle
        private bool mIsDone = false;
        private bool mIsRunning = false;
        private object mHandle = new object();

        // The task will check for this cancelation to terminate if the application finishes
        private CancellationTokenSource mTokenSource = new CancellationTokenSource();

        // M001 motion handling
        private float HEAD_MOTION_LIMIT = 0.5f;
        /// <summary>
        /// Seconds that must pass after disabling before motion paths may be re-enabled, measured
        /// with Time.realtimeSinceStartup; HEAD_MOTION_LIMIT is the gyro rate threshold checked
        /// alongside it.
        /// </summary>
        private float MOTION_DISABLE_DELAY = 0.2f;
        private float motionDisableTime = 0;
        /// <summary>
        /// False while fast head motion has suspended M001 registrations; RegisterPath and
        /// UnregisterPath then skip the native call but still keep count.
        /// </summary>
        private bool motionPathEnabled = true;
        /// <summary>
        /// Number of M001 registrations the caller currently wants, counted even while disabled, so
        /// EnableMotionPathRegistrations can restore it.
        /// </summary>
        private int motionPathRegisterCount = 0;

        private UnityAgapi() : base()
        {
        }
        
        /// <summary>
        /// Tries an SD-card license first on Android and falls back to the License resource. Since
        /// Init(string) either returns true or throws, the fallback runs on Android only when no
        /// SD-card key was found; an exception from a rejected key propagates instead.
        /// </summary>
        public static bool Init()
        {
			string license = "";
            bool init = false;
            
			// Non-Android platforms go straight to the resource lookup.
			if (Application.platform == RuntimePlatform.Android)
			{
				license=GetAndroidSDCardLicense();

                if (license != null)
                {
                    init = Init(license);
                }
                else
                {
                    Debug.LogWarning("License not found in SDCard or no READ permission is granted by the application " + Application.identifier);
                }

                if (init)
                {
                    return init;
                }
			}

            // Null when the resource is missing or holds no usable key, which ends Init with
            // false.
            license = GetLicenseFromResources(LICENSE_RESOURCE_NAME);
            if (license == null)
			{
				Debug.LogError("Failed to load Melreren license from resources");
				return false;
			}

			return Init(license);
		}

        /// <summary>
        /// Runs three license checks through Agapi.Init in order: the key itself, then an
        /// application name chosen per platform, then the device unique identifier. Each nonzero
        /// result goes to CheckLicenseError, which throws.
        /// </summary>
        public static bool Init(string license)
        {
            long err = Agapi.Init(license);

            if ( err != 0 && err != 224) // LICENSE_STATUS_NOT_AUTHORIZED ignored because API key not AppName dependant
            {
                CheckLicenseError(err, 1);
            }

            // if Android use application identifier
            if (Application.platform == RuntimePlatform.Android )
            {
                Debug.Log("Licensing for Application: " + Application.identifier);
                err = Agapi.Init(Application.identifier);
            }
            else if (Application.platform == RuntimePlatform.WSAPlayerX86)
            {
                // On UWP x86 the package name is cut out of the data path: splitting
                // "A/DevelopmentFiles/B/VS.C" gives "A/", "B/" and "C", and the middle piece "B/"
                // is used.
                string workingDirectory = Application.dataPath;
                string[] delimiters ={ "DevelopmentFiles/", "VS." };
                int maxLength = 4;
                string[] words = workingDirectory.Split(delimiters, maxLength, StringSplitOptions.RemoveEmptyEntries);
                // Any other piece count is treated as an invalid app name; 64 is 0x0040, which
                // CheckLicenseError reports as a name mismatch.
                if (words.Length == 3)
                {
                    Debug.Log("Licensing for Application: " + words[1]);
                    err = Agapi.Init(words[1]);
                } else
                {
                    Debug.LogError("No packageName set or unable to extract it!");
                    err = 64;
                }
            }
            else // if not android or UWP, use product name as app name
            {
                Debug.Log("Licensing for Application: " + Application.productName);
                err = Agapi.Init(Application.productName);
            }

            if (err != 0)
            {
                CheckLicenseError(err, 2);
            }

            // perform device uuid license check
            Debug.Log("Licensing for ApplicationUUID: " + SystemInfo.deviceUniqueIdentifier);
            // The device check runs on every platform, after the app-name check has passed.
            err = Agapi.Init(SystemInfo.deviceUniqueIdentifier);

            if (err != 0)
            {
                CheckLicenseError(err, 3);
            }

            Debug.Log("Melreren init: " + err);
            // Report the licence status
            string response = AgapiNative.GetLicenseResponse();
            Debug.Log("License response: " + response);

            Debug.Log("License done.");
            // Update reads the gyro rotation rate, so gyro input is switched on once licensing
            // passes.
            Input.gyro.enabled = true;
            // Always true when reached, because every nonzero err above has already thrown.
            return err==0;
        }

        /// <summary>
        /// Creates the object on first access; the null check and the assignment are not locked.
        /// </summary>
        public static UnityAgapi Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UnityAgapi();
                }
                return instance;
            }
        }

		/// <summary>
		/// Maps a native status code to an exception; step tells which of the three Init checks
		/// failed. Every nonzero code throws: known codes get specific messages, other codes below
		/// 4096 a generic one, and codes from 4096 up are read as an expiry time.
		/// </summary>
		private static void CheckLicenseError(long err, int step)
        {
            Debug.Log("License UnityAgapi error: " + err + " in step: " + step);
            Debug.Log("License native  response: " + AgapiNative.GetLicenseResponse());
            if (err == 0x0001)
            {
                throw new InvalidOperationException("Failed to initialize native library.");
            }
            else if (err == 0x0020)
            {
                throw new InvalidOperationException("Invalid system clock. Please set your system date and clock.");
            }
            else if (err == 0x0040)
            {
                throw new InvalidOperationException("Invalid app name: license and application name do not match.");
            }
            else if (err == 0x00B0)
            {
                throw new InvalidOperationException("Invalid product: license and product do not match: "+Application.productName);
            }
            else if (err == 0x00C0)
            {
                throw new InvalidOperationException("Invalid product version: license does not support this product version.");
            }
            else if (err == 0x00D0)
            {
                throw new InvalidOperationException("Internal memory error. License not granted.");
            }
            else if (err == 0x00E0)
            {
                throw new InvalidOperationException("License not authorized for this product.");
            }
            else if (err == 0x00F0)
            {
                throw new InvalidOperationException("License has an invalid HW key or unauthorized Application UUID authorized for this product.");
            }
            else if (err < 4096) // license expire_time error codes are below this threshold
            {
                throw new InvalidOperationException("Failed to initialize native library internally: " + err);
            }
            else if (err >= 4096) //expire_time
            {
                // The code counts seconds from this base, so 86400 yields one day after it; the
                // "hh" format prints a 12-hour clock.
                System.DateTime dt = new System.DateTime(1970, 1, 1);
                System.DateTime expireDt = dt.AddSeconds(err);
                throw new InvalidOperationException("License has expired on: " + expireDt.ToString("yyyy-MM-dd hh:mm:ss")+". Please contact Melreren to obtain a new license.");
            }
        }

		/// <summary>
		/// Null off Android or when no license file exists, because GetAndroidInternalFile then
		/// returns "" and GetLicenseFromSDCard maps "" to null.
		/// </summary>
		private static string GetAndroidSDCardLicense()
		{
			if (Application.platform != RuntimePlatform.Android) return null;

			// The file is named after the application identifier plus ".xml".
			string fileName = GetAndroidInternalFile(Application.identifier + ".xml");
			
			return GetLicenseFromSDCard(fileName);
		}
		
		/// <summary>
		/// Returns the path in the first listed folder that exists and contains the file, trying
		/// external storage mounts before the app's persistent data folder; "" off Android or when
		/// nothing matches.
		/// </summary>
		public static string GetAndroidInternalFile(string fileName)
		{
			if (Application.platform != RuntimePlatform.Android) return "";
			
			string[] path = new string[] {
				"/sdcard/melreren",
				"/storage/emulated/0/melreren",
				"/mnt/sdcard/melreren",
				"/storage/sdcard0/melreren",
				"/storage/sdcard1/melreren",
				Application.persistentDataPath
			};
			
			foreach (string folder in path)
			{
				if (Directory.Exists(folder))
				{
					string licenseFilePath = System.IO.Path.Combine(folder, fileName);
					if (File.Exists(licenseFilePath)) return licenseFilePath;
					
					// A folder that exists but lacks the file logs an error, and the search goes
					// on.
					Debug.LogErrorFormat("File {0} not found.", licenseFilePath);
				}
			}
			
			Debug.Log("File '" + fileName + "' not found in any known location.");
			return "";
		}
		
        public static string GetLicenseFromResources(string name)
        {
            // An empty name yields null without touching Resources.
            if (string.Equals(name, "")) return null;

            // An asset that loads but is not a TextAsset also becomes null through the cast.
            TextAsset textAsset = Resources.Load(name) as TextAsset;
            if (textAsset == null)
            {
                Debug.LogWarning("Failed to find in Resources the file " + name);
                return null;
            }

            return GetLicenseFromString(textAsset.text);
        }

        public static string GetLicenseFromSDCard(string path)
        {
            // "" is the not-found result of GetAndroidInternalFile.
            if (string.Equals(path, "")) return null;
            string text = "";
            // Read failures such as missing permission are logged and return null, letting Init
            // fall back to Resources.
            try
            {
                text = File.ReadAllText(path);
            }
			catch (Exception e)
            {
                Debug.LogWarning("Trying to read file: " + path);
                Debug.LogWarning(e);
                return null;
            }

            // Parsing happens outside the try, so an exception from LoadXml on malformed XML
            // propagates to the caller.
            return GetLicenseFromString(text);
        }
		
        private static string GetLicenseFromString(string xmlText)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the text are not fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xmlText);

            // Expects an Android-style <string name="melreren_sdk_license_key">key</string> entry.
            // The first non-empty match is returned.
            XmlNodeList nodeList = doc.GetElementsByTagName("string");
            foreach (XmlNode node in nodeList)
            {
                // Elements lacking the name attribute are skipped before their value is read.
                if (node.Attributes[LICENSE_XML_ATRIBUTE] != null && node.Attributes[LICENSE_XML_ATRIBUTE].Value == LICENSE_XML_ATRIBUTE_VALUE)
                {
                    if (node.InnerText.Length > 0)
                    {
                        return node.InnerText;
                    }
                    else
                    {
                        // An empty match is logged and the loop keeps looking at later elements.
                        Debug.LogError("License key has \""+LICENSE_XML_ATRIBUTE_VALUE+"\" field empty");
                    }
                }
            }

            // Reached when no element matched or every match was empty.
            Debug.LogError("Invalid license content");
            return null;
        }

        /// <summary>
        /// Locked so a flag set on the worker thread is seen by Update on the main thread, together
        /// with the detectionEvents written before it.
        /// </summary>
        public bool isDone
        {
            get
            {
                lock (mHandle)
                {
                    return mIsDone;
                }
            }
            set
            {
                lock (mHandle)
                {
                    mIsDone = value;
                }
            }
        }

        /// <summary>
        /// True from Detect until Run finishes; Detect refuses to start a second run meanwhile.
        /// </summary>
        public bool isRunning
        {
            get
            {
                lock (mHandle)
                {
                    return mIsRunning;
                }
            }
            set
            {
                lock (mHandle)
                {
                    mIsRunning = value;
                }
            }
        }

        /// <summary>
        /// Registers the path into Agapi. In addition M001 path event registration are
        /// needed so also those are made.
        /// </summary>
        /// <param name="pose">Pose.</param>
        /// <param name="itemOrientation">Item orientation.</param>
        /// <param name="path">Path.</param>
        public override bool RegisterPath(Pose pose, ItemOrientation itemOrientation, Path path)
        {
            // While motion paths are disabled, an M001 registration skips the native call and
            // reports success, but the count still grows so re-enabling includes it. Two M001
            // registrations during motion give a count of 2, which EnableMotionPathRegistrations
            // then passes on.
            bool status = true;
            if(pose!=Pose.M001 || motionPathEnabled)
            {
                status = base.RegisterPath(pose, itemOrientation, path);
            }

            if(status && pose == Pose.M001)
            {
                motionPathRegisterCount++;
            }
            return status;
        }

        /// <summary>
        /// Unregister the specified path. In addition M001 path event registration are
        /// needed so also those are made.
        /// </summary>
        /// <param name="pose">Pose.</param>
        /// <param name="itemOrientation">Item orientation.</param>
        /// <param name="path">Path.</param>
        public override bool UnregisterPath(Pose pose, ItemOrientation itemOrientation, Path path)
        {
            // Mirrors RegisterPath: while disabled the count drops without a native call, so
            // re-enabling passes the reduced count.
            bool status = true;
            if (pose != Pose.M001 || motionPathEnabled)
            {
                status = base.UnregisterPath(pose, itemOrientation, path);
            }
            if (status && pose == Pose.M001)
            {
                motionPathRegisterCount--;
            }
            return status;
        }

        /// <summary>
        /// Unregisters all paths (paths, calibrations, etc).
        /// </summary>
        public override bool UnregisterAllPaths()
        {
            // Resetting here keeps a later re-enable from restoring paths that were all removed.
            motionPathRegisterCount = 0;
            return base.UnregisterAllPaths();
        }

        /// <summary>
        /// Disables the motion path events because they are not considered reliable
        /// when head is moving fast. Motion paths are also unregistered to notify
        /// nearby region that events are unrealiable.
        /// </summary>
        /// <returns><c>true</c>, if motion path registrations was disabled, <c>false</c> otherwise.</returns>
        private bool DisableMotionPathRegistrations()
        {
            // The time is stored so Update waits MOTION_DISABLE_DELAY before re-enabling.
            motionPathEnabled = false;
            motionDisableTime = Time.realtimeSinceStartup;
            // Unregister doesn't seem to work so we clear the M001 depth paths with action 0.
            // This cannot conflict with other paths since M001 does not include them.
            int status =  AgapiNative.RegisterPath(
                         (uint)Pose.M001,
                         (uint)ItemOrientation.ALL,
                         (uint)Path.DEPTH,
                         0);
            return status == 0;
        }

        /// <summary>
        /// Passes the stored count where the disable call passed 0.
        /// </summary>
        private bool EnableMotionPathRegistrations()
        {
            motionPathEnabled = true;
            int status = AgapiNative.RegisterPath(
                (uint)Pose.M001,
                (uint)ItemOrientation.ALL,
                (uint)Path.DEPTH,
                motionPathRegisterCount);
            return status == 0;
        }

        public void Detect(Frame frame)
        {
            // One detection at a time: a call while one is running is dropped and its frame
            // ignored.
            if (isRunning) return;

            this.frame = frame;

            isDone = false;
            isRunning = true;
            token = mTokenSource.Token;

            // Run executes on a thread-pool task, so Update must be polled to learn of the result.
            Task.Factory.StartNew(() => { Run(token); }, token);
        }

        public void Abort()
        {
            // Once Run has passed its cancellation check, the token is not consulted again, so a
            // native detection already under way is not stopped.
            if (isRunning) mTokenSource.Cancel();
        }

        /// <summary>
        /// True when results are available.
        /// </summary>
        public bool Update()
        {
            // check for head gyro motion
            float mag = Input.gyro.rotationRateUnbiased.magnitude;
            float time = Time.realtimeSinceStartup;

            // The limit works with a delay: disable above HEAD_MOTION_LIMIT, and re-enable only
            // after MOTION_DISABLE_DELAY seconds with the rate below the limit. A rate of exactly
            // the limit changes neither state.
            if(motionPathEnabled && mag > HEAD_MOTION_LIMIT)
            {
                DisableMotionPathRegistrations();
            }
            else if (!motionPathEnabled && (time-motionDisableTime) > MOTION_DISABLE_DELAY  && mag < HEAD_MOTION_LIMIT)
            {
                EnableMotionPathRegistrations();
            }
            

            // isRunning is read before isDone: Run sets isDone first, so a detection that ends in
            // between has its events fired before true is returned, never after.
            bool finished = !isRunning;

            // isDone stays true after a run, so later calls reach OnFinished again, but it finds
            // detectionEvents null and fires nothing until the next Detect.
            if (isDone)
            {
                OnFinished();
            }

            // Also true before any Detect has been called.
            return finished;
        }

        private void OnFinished()
        {
            // Clearing after firing makes each batch of events fire once.
            if (detectionEvents != null)
            {
                triggerEvents(detectionEvents);
                detectionEvents = null;
            }
        }

        /// <summary>
        /// Runs on the worker. A token already cancelled throws OperationCanceledException, which
        /// ends the task before native detection.
        /// </summary>
        private void Run(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                Debug.Log("Task was cancelled before it got started.");
                ct.ThrowIfCancellationRequested();
            }

            // Native call on the frame stored by Detect; the worker waits here until it returns.
            detectionEvents = AgapiNative.Detect(frame);

            // isDone is set before isRunning is cleared, the order Update relies on.
            isDone = true;
            isRunning = false;
        }

        /// <summary>
        /// Reduces each pixel to one byte of approximate luma with green weighted twice, (r + 2g +
        /// b) / 4. For r=100, g=200, b=40 the sum 540 shifted right by 2 gives 135; the largest
        /// sum, 1020, gives 255, so the cast never truncates.
        /// </summary>
        public static byte[] Color32ToY(Color32[] data)
        {
            byte[] arr = new byte[data.Length];

            for (int i = 0; i < data.Length; ++i)
            {
                Color32 c = data[i];
                // The byte channels are promoted to int before adding, so the sum cannot overflow.
                arr[i] = (byte)((c.r + c.g + c.g + c.b) >> 2);
            }

            return arr;
        }
    }
}
