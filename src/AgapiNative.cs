/*
 * Binds the native "melreren-agapi" library through P/Invoke and adds a few managed helpers around
 * it. Detect copies a managed Agapi.Frame into the static Frame struct and points its data at
 * either a caller-supplied image pointer or a pinned copy of the image array. It then runs native
 * detection into the static EventList, copies each native Event into a managed array, and releases
 * the native list. Both static structs are reused on every Detect call. GetItemOrientation is pure
 * managed code that maps an angle range onto ItemOrientation flags.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using System.Diagnostics;

using Debug = UnityEngine.Debug;

/// <summary>
/// AgaPICore plugin.
/// </summary>
namespace Melreren
{
	internal class AgapiNative
	{
		[DllImport("melreren-agapi", EntryPoint = "agapi_init")]
		public static extern int Init(string arg);
		[DllImport("melreren-agapi", EntryPoint = "agapi_unload")]
		public static extern int UnInit();

		/// <summary>
		/// Every import targets the same library, but managed names need not match entry points;
		/// for example RegisterChildPose calls agapi_register_cond.
		/// </summary>
		[DllImport("melreren-agapi", EntryPoint = "agapi_register")]
		public static extern int RegisterPose(uint pose, uint orientation, int action);

		[DllImport("melreren-agapi", EntryPoint = "agapi_register_path")]
		public static extern int RegisterPath(uint pose, uint orientation, uint path, int action);

		[DllImport("melreren-agapi", EntryPoint = "agapi_register_transition")]
		public static extern int RegisterTransition(uint pose_in, uint orientation_in, uint pose_out, uint orientation_out, int action);

		[DllImport("melreren-agapi", EntryPoint = "agapi_register_cond")]
		public static extern int RegisterChildPose(uint pose, uint parent, float x, float y, float width, float height, int change);

		[DllImport("melreren-agapi", EntryPoint = "agapi_add_panel_set")]
		public static extern int AddPanelSet(uint type, string format, string payload_start, int no_panels);

		[DllImport("melreren-agapi", EntryPoint = "agapi_remove_panel_set")]
		public static extern int RemovePanelSet(uint type, string payload_start);

		[DllImport("melreren-agapi", EntryPoint = "agapi_add_marker_format")]
		public static extern int AddMarkerFormat(string format);

		[DllImport("melreren-agapi", EntryPoint = "agapi_remove_marker_format")]
		public static extern int RemoveMarkerFormat(string format);

		/// <summary>
		/// Sequential layout writes fields in declared order, so the order and the SizeConst of q
		/// must match the native struct; q is laid out inline as four floats rather than as a
		/// pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Rect3dF
		{
			public float x, y, z, width, height;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public float[] q;
		};

		/// <summary>
		/// The arrays are inline fixed-size blocks of 4, 16 and 2 doubles, and Detect allocates
		/// them with exactly those lengths before each native call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Frame
		{
			public UInt64 timestamp;
			public UInt16 width;
			public UInt16 height;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
			public double[] LICC; // left interior camera calibration matrix
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
			public double[] NICC;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 2)]
			public double[] FOV;
			public UInt16 padding;
			public byte colorFormat;
			public byte origin; // 0-top left, 1-bottom left
			public UInt16 stride;
			/// <summary>
			/// Holds the pixel buffer address, which Detect sets from the caller's imagePtr or from
			/// the pinned image array.
			/// </summary>
			public IntPtr data;
		};

		/// <summary>
		/// Embedded by value twice in Event, so any change in size here shifts every later field of
		/// Event and the stride that parseEvents uses.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct Item
		{
			public uint uid;
			public uint parent_uid;
			public Rect3dF rel_image;	// shortest edge normalized
			public Rect3dF abs_camera;
			public Rect3dF rel_area;
			//spatial
			[MarshalAs(UnmanagedType.LPStr)]
			public string object_string;

			public float separation;
			public float strength; // 0 - min value, 1 - max value

			public uint pose;
			public uint orientation;

			public int property_flags;
			public int age_in_frames;
			public UInt64 entry_time;
			public UInt64 latest_time;
		};

		[StructLayout(LayoutKind.Sequential)]
		internal struct Event
		{
			public uint type;
			public Item item;
			public Item itemOld;
			public uint path_type;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public float[] path_motion;
		};

		/// <summary>
		/// total counts the Event records stored contiguously at data; parseEvents reads exactly
		/// that many.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct EventList
		{
			public uint total;
			public uint totalPoses;
			public uint totalTransitions;
			public uint totalPaths;
			public IntPtr data;
		};

		/// <summary>
		/// Reused across calls; because Detect only overwrites timestamp when the new value is
		/// nonzero, a zero timestamp resends the previous frame's time.
		/// </summary>
		private static Frame frame = new Frame();
		private static EventList eventList = new EventList();

		/// <summary>
		/// Releases the native memory behind an EventList; Detect calls it only after parseEvents
		/// has copied every record out.
		/// </summary>
		[DllImport("melreren-agapi", EntryPoint = "agapi_free_events")]
		public static extern void FreeEvents(ref EventList events);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_sensitivity")]
		public static extern int SetSensitivity(uint sensitivity);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_tracking")]
		public static extern int SetTracking(uint enabled);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_multithreading")]
		public static extern int SetMultiThreading(uint enable_threads);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_forced_orientations_mask")]
		public static extern int SetForcedOrientationsMask(uint pose, uint orientation_mask, uint enable);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_filtering")]
		public static extern int SetFiltering(uint enable);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_filtering_factor")]
		public static extern int SetFilteringFactor(float factor);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_search_size_factor")]
		public static extern int SetSearchSizeFactor(float factor);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_downscale_factor")]
		public static extern int SetDownscaleFactor(int factor);

		[DllImport("melreren-agapi", EntryPoint = "agapi_set_planar_keyframe_period")]
		public static extern int SetPlanarKeyframePeriod(uint pose, float period);

		/// <summary>
		/// Unlike the other setters, this one returns nothing, so there is no result code to check.
		/// </summary>
		[DllImport("melreren-agapi", EntryPoint = "agapi_set_planar_alternate_mode")]
		public static extern void SetPlanarAlternateMode(int enable);

		/// <summary>
		/// Used for calculating item's overall orientation given start and end angle in degrees.
		/// Returns combination of ItemOrientation that contains all orientations between start and end angle using orientation given as parameter.
		/// Some accuracy is lost as orientation thresholds from -22.5 to 22.5 are all considered to be within range 0-90
		/// If orientation boundaries are not set by following calculations can result in some undefined behaviors.
		/// </summary>
		/// <param name="orientation">Auto, Left, Right, Both</param>
		/// <param name="start_angle">Between 0-90</param>
		/// <param name="end_angle">Between 0-90</param>
		/// <returns>Orientation</returns>
		public static ItemOrientation GetItemOrientation(Orientation orientation, float start_angle, float end_angle)
		{
			// Bands: horizontal when start is below 22.5, oblique when the range touches [22.5,
			// 67.5), vertical when end reaches 67.5. Example: LEFT, start 10, end 30 gives
			// HORIZONTAL_LEFT | OBLIQUE_LEFT and no vertical flag.
			ItemOrientation ori = 0;

			// Both bounds are inclusive, so 0..90 and equal start and end are accepted; any other
			// range throws ArgumentException before any flag is set.
			if (start_angle < 0 || start_angle > 90 || end_angle < 0 || end_angle > 90 || start_angle > end_angle)
				throw new System.ArgumentException("Start and end angles must be between 0 and 90 degrees and start angle must be smaller or equal than end angle.");			

			// If orientation has neither the LEFT nor the RIGHT bit, no branch adds a flag and 0
			// is returned.
			if (start_angle < 22.5)
			{
				if ((orientation & Orientation.LEFT) != 0)
					ori |= ItemOrientation.HORIZONTAL_LEFT;
				if ((orientation & Orientation.RIGHT) != 0)
					ori |= ItemOrientation.HORIZONTAL_RIGHT;
			}
			if (start_angle < 67.5 && end_angle >= 22.5)
			{
				if ((orientation & Orientation.LEFT) != 0)
					ori |= ItemOrientation.OBLIQUE_LEFT;
				if ((orientation & Orientation.RIGHT) != 0)
					ori |= ItemOrientation.OBLIQUE_RIGHT;
			}
			if (end_angle >= 67.5)
			{
				if ((orientation & Orientation.LEFT) != 0)
					ori |= ItemOrientation.VERTICAL_LEFT;
				if ((orientation & Orientation.RIGHT) != 0)
					ori |= ItemOrientation.VERTICAL_RIGHT;
			}
			return ori;
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_get_version")]
		private static extern IntPtr GetVersionImpl();
		public static string GetVersion()
		{
			// Marshal.PtrToStringAnsi returns null for a zero pointer; the native string is only
			// read here and is not freed.
			return Marshal.PtrToStringAnsi(GetVersionImpl());
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_pose_code2str")]
		private static extern IntPtr GetPoseNameImpl(int pose);
		public static string GetPoseName(int pose)
		{
			return Marshal.PtrToStringAnsi(GetPoseNameImpl(pose));
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_pose_str2code")]
		public static extern int GetPoseCode(String pose);

		[DllImport("melreren-agapi", EntryPoint = "agapi_pose_path2str")]
		private static extern IntPtr GetPathNameImpl(String name);
		public static string GetPathName(string name)
		{
			return Marshal.PtrToStringAnsi(GetPathNameImpl(name));
		}

		public static AgapiNative.Event[] Detect(Agapi.Frame f)
		{
			// These casts truncate to 16 bits without a check, so a width of 70000 becomes 4464;
			// stride is cast the same way.
			frame.width = (UInt16)f.width;
			frame.height = (UInt16)f.height;

			// Copied element by element into new arrays, so f.FOV, f.LICC and f.NICC need at least
			// 2, 4 and 16 elements, or indexing throws.
			frame.FOV = new double[2];
			frame.FOV[0] = f.FOV[0];
			frame.FOV[1] = f.FOV[1];

			frame.LICC = new double[4];
			frame.LICC[0] = f.LICC[0];
			frame.LICC[1] = f.LICC[1];
			frame.LICC[2] = f.LICC[2];
			frame.LICC[3] = f.LICC[3];

			frame.NICC = new double[16];
			frame.NICC[0] = f.NICC[0];
			frame.NICC[1] = f.NICC[1];
			frame.NICC[2] = f.NICC[2];
			frame.NICC[3] = f.NICC[3];
			frame.NICC[4] = f.NICC[4];
			frame.NICC[5] = f.NICC[5];
			frame.NICC[6] = f.NICC[6];
			frame.NICC[7] = f.NICC[7];
			frame.NICC[8] = f.NICC[8];
			frame.NICC[9] = f.NICC[9];
			frame.NICC[10] = f.NICC[10];
			frame.NICC[11] = f.NICC[11];
			frame.NICC[12] = f.NICC[12];
			frame.NICC[13] = f.NICC[13];
			frame.NICC[14] = f.NICC[14];
			frame.NICC[15] = f.NICC[15];

			frame.colorFormat = (byte)f.colorFormat;
			frame.origin = f.origin;
			frame.stride = (UInt16)f.stride;

			if (f.timestamp > 0) frame.timestamp = f.timestamp;

			// A nonzero imagePtr takes precedence over the image array and is passed straight
			// through, so its buffer must stay valid for the whole native call.
			if (f.imagePtr != IntPtr.Zero)
			{
				frame.data = f.imagePtr;
				DetectImpl(ref frame, ref eventList);
			} 
			else if (f != null && f.image != null && f.image.Length > 0)
			{
				// Pinning stops the garbage collector from moving the array while native code
				// reads it, and the finally block unpins it even if DetectImpl throws.
				GCHandle pinned = new GCHandle ();
				try
				{
					pinned = GCHandle.Alloc(f.image, GCHandleType.Pinned);
					
					frame.data = pinned.AddrOfPinnedObject ();
					
					DetectImpl (ref frame, ref eventList);
				} finally 
				{
					if (pinned.IsAllocated)
						pinned.Free ();
				}
			}
			else
			{
				// With no image source, Detect returns null rather than an empty array, so callers
				// must check for null.
				return null;
			}
			
			// The events must be copied before FreeEvents runs, because parseEvents reads directly
			// from the native memory at eventList.data.
			var events = parseEvents(eventList);
			FreeEvents(ref eventList);
			return events;
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_detect")]
		private static extern int DetectImpl(ref Frame frame, ref EventList eventList);
		
		private static Event[] parseEvents(EventList eventList)
		{
			// Record i is read at data + i * size; for example, i = 2 starts two Event sizes past
			// data. When total is 0, the loop does not run and an empty array is returned.
			int size = Marshal.SizeOf(typeof(Event));
			var events = new Event[eventList.total];
			for (int i = 0; i < eventList.total; ++i)
			{
				IntPtr ptr = new IntPtr(eventList.data.ToInt64() + size * i);
				events[i] = (Event)Marshal.PtrToStructure(ptr, typeof(Event));
			}
			return events;
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_get_product_profiles")]
		private static extern IntPtr GetProductProfilesImpl();
		/// <summary>
		/// Reads the native string the same way as GetVersion, with a null result when the pointer
		/// is zero.
		/// </summary>
		public static string GetProductProfiles()
		{
			return Marshal.PtrToStringAnsi(GetProductProfilesImpl());
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_get_lib_version")]
		private static extern IntPtr GetLibVersionImpl();
		public static string GetLibVersion()
		{
			return Marshal.PtrToStringAnsi(GetLibVersionImpl());
		}

		[DllImport("melreren-agapi", EntryPoint = "agapi_get_fps")]
		public static extern float GetFps();

		/// <summary>
		/// The return value is marshaled as an ANSI string, so the caller receives a managed copy
		/// rather than the raw pointer.
		/// </summary>
		[DllImport("melreren-agapi", EntryPoint = "agapi_text2show")]
		[return: MarshalAs(UnmanagedType.LPStr)]
		public static extern string GetLicenseResponse();

		[DllImport("melreren-agapi", EntryPoint = "agapi_get_system_property")]
		public static extern int GetAndroidProperty(string name, ref string value);

	}
}
