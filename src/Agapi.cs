/*
 * Wraps a native detection library for Unity: frames go in, and pose, transition and path events
 * come out as C# events. Registration calls all reduce to a few native calls and report success
 * only when the native code returns 0. The third or fifth native argument selects the action: 1
 * registers, -1 removes one entry, and 0 removes all entries. Detect hands a Frame to the native
 * side and passes the returned events to the trigger methods in a fixed order: poses, then
 * transitions, then paths. The only state kept between frames is the currentPoses map, which is
 * used to tell new, continuing and lost poses apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melreren
{
    public class Agapi
    {
        /// <summary>
        /// Describes one camera image for Detect. It holds either a managed byte array or a native
        /// pointer; the other one stays null or IntPtr.Zero.
        /// </summary>
        public class Frame
        {
            public int width;
            public int height;
            /// <summary>
            /// Bytes per image row. The byte-array constructor sets it equal to width, and the
            /// pointer constructor multiplies width by bytes per pixel.
            /// </summary>
            public int stride;
            public UInt64 timestamp = 0;
            public double[] LICC = new double[4];
            public double[] NICC = new double[16];
            public double[] FOV = new double[2];
            public ColorFormat colorFormat = ColorFormat.YUV420sp;

            private System.IntPtr _imagePtr = System.IntPtr.Zero;
            private byte[] _image = null;

            /// <summary>
            /// Bit field. Bit 0 is read and written through the obsolete flipped property.
            /// </summary>
            public byte origin = 0;

            /// <summary>
            /// Sets stride to width, so the array is treated as one byte per pixel across each row,
            /// with no padding.
            /// </summary>
            public Frame(byte[] image, int width, int height)
            {
                _image = image;
                this.width = width; this.height = height;
                this.stride = width;
            }

            /// <summary>
            /// Stride is width times bytesPerPixel. For example, width 640 with 4 bytes per pixel
            /// gives a stride of 2560.
            /// </summary>
            public Frame(System.IntPtr imagePtr, int width, int height, int bytesPerPixel)
            {
                _imagePtr = imagePtr;
                this.width = width;
                this.height = height;
                this.stride = width*bytesPerPixel;
            }

            [Obsolete("Unused and obsoleted flag. Use Frame.origin instead")]
            public bool flipped
            {
                // Reads only bit 0 of origin and ignores any other bits.
                get { return (origin & 1) == 1; }
                // Setting the flag touches only bit 0. For example, origin 3 set to false becomes
                // 3 & 0xFE = 2.
                set { if (value) origin |= 1; else origin &= 0xFE; }
            }

            public System.IntPtr imagePtr { get { return _imagePtr; } }
            public byte[] image { get { return _image; } }
        }

        /// <summary>
        /// Lazily created shared instance, which both Instance and CurrentProduct can create.
        /// </summary>
        private static Agapi instance;
        /// <summary>
        /// Maps pose event id to the most recent PoseEvent seen with that id. It is filled and
        /// pruned only by triggerPoseEvents.
        /// </summary>
        private Dictionary<uint, PoseEvent> currentPoses = new Dictionary<uint, PoseEvent>();
        protected Agapi() {}

        /** <summary>Events</summary> */
        public delegate void OnPoseEventHandler(PoseEvent e, bool isNew);
        public delegate void OnPoseLostEventHandler(PoseEvent e);
        public delegate void OnTransitionEventHandler(TransitionEvent e);
        public delegate void OnPathEventHandler(PathEvent e);

        /// <summary>
        /// All four events are raised synchronously from inside Detect, on the thread that calls
        /// Detect.
        /// </summary>
        public event OnPoseEventHandler onPoseEvent;
        public event OnPoseLostEventHandler onPoseLostEvent;
        public event OnTransitionEventHandler onTransitionEvent;
        public event OnPathEventHandler onPathEvent;

        public static Agapi Instance
        {
            get
            {
                // Creation happens on first access and uses no locking.
                if (instance == null)
                {
                    instance = new Agapi();
                }
                return instance;
            }
        }

        private static AgapiProductProfiles.Product product = null;
        public static AgapiProductProfiles.Product CurrentProduct
        {
            get
            {
                // Creates the shared instance as a side effect, even though the getter returns the
                // product.
                if (instance == null)
                {
                    instance = new Agapi();
                }
                // The product is cached after the first non-null result. If GetProduct returns
                // null, it is asked again on the next access.
                if (product == null)
                {
                    product = AgapiDeviceInfo.GetProduct();
                }
                return product;
            }
        }

        /// <summary>
        /// Passes the native return code through unchanged rather than converting it to a bool as
        /// the public methods do.
        /// </summary>
        internal static int Init(string license) { return AgapiNative.Init(license); }
        internal static int UnInit() { return AgapiNative.UnInit(); }

        public string Version
        {
            // Joins the native library version and the plugin build version into one display
            // string.
            get { return "Native libs: " + AgapiNative.GetVersion() + " and Plugin: " + AgapiUnityBuild.Version; }
        }

        /** <summary>Registration of poses</summary> */
        public bool RegisterPose(Pose pose, ItemOrientation orientation)
        {
            // Action 1 registers. The native result 0 means success, and any other code becomes
            // false.
            return AgapiNative.RegisterPose((uint)pose, (uint)orientation, 1) == 0;
        }

        public bool RegisterPose(Pose pose, Orientation orientation, float start_angle, float end_angle)
        {
            // Converts the orientation and angle range into the single ItemOrientation value that
            // the native call expects.
            var itemOrientation = AgapiNative.GetItemOrientation(orientation, start_angle, end_angle);
            return RegisterPose(pose, itemOrientation);
        }

        public bool RegisterPose(Pose pose, Orientation orientation, float angle)
        {
            // A single angle is passed as both the start and the end of the range.
            return RegisterPose(pose, orientation, angle, angle);
        }
        public bool RegisterPose(Pose pose, Orientation orientation)
        {
            // No angle means a range of 0 to 0.
            return RegisterPose(pose, orientation, 0.0f, 0.0f);
        }

        public bool RegisterPose(Pose pose)
        {
            // No orientation means Orientation.BOTH.
            return RegisterPose(pose, Orientation.BOTH);
        }


        public bool UnregisterPose(Pose pose, ItemOrientation orientation)
        {
            // Same native call as RegisterPose, but action -1 removes this pose and orientation
            // pairing.
            return AgapiNative.RegisterPose((uint)pose, (uint)orientation, -1) == 0;
        }

        public bool UnregisterPose(Pose pose, Orientation orientation, float start_angle, float end_angle)
        {
            var itemOrientation = AgapiNative.GetItemOrientation(orientation, start_angle, end_angle);
            return UnregisterPose(pose, itemOrientation);
        }
        
        public bool UnregisterPose(Pose pose, Orientation orientation, float angle)
        {
            return UnregisterPose(pose, orientation, angle, angle);
        }
        public bool UnregisterPose(Pose pose, Orientation orientation)
        {
            return UnregisterPose(pose, orientation, 0.0f, 0.0f);
        }
        public bool UnregisterPose(Pose pose)
        {
            return UnregisterPose(pose, Orientation.BOTH);
        }

        /// <summary>
        /// Action 0 on the native call. The public overloads named UnregisterAllPoses that take a
        /// pose arrive here.
        /// </summary>
        public bool UnregisterAllPose(Pose pose, ItemOrientation orientation)
        {
            return AgapiNative.RegisterPose((uint)pose, (uint)orientation, 0) == 0;
        }
        public bool UnregisterAllPoses(Pose pose, Orientation orientation, float start_angle, float end_angle)
        {
            var itemOrientation = AgapiNative.GetItemOrientation(orientation, start_angle, end_angle);
            return UnregisterAllPose(pose, itemOrientation);
        }

        public bool UnregisterAllPoses(Pose pose, Orientation orientation, float angle)
        {
            return UnregisterAllPoses(pose, orientation, angle, angle);
        }
        public bool UnregisterAllPoses(Pose pose, Orientation orientation)
        {
            return UnregisterAllPoses(pose, orientation, 0.0f, 0.0f);
        }
        public bool UnregisterAllPoses(Pose pose)
        {
            return UnregisterAllPoses(pose, Orientation.BOTH);
        }
        public bool UnregisterAllPoses()
        {
            // Pose 0, orientation 0 and action 0 together clear every pose registration.
            return AgapiNative.RegisterPose(0,0,0) == 0;
        }

        /** <summary>Registration of transitions</summary> */
        public bool RegisterTransition(Pose poseIn, ItemOrientation itemOrientationIn,
                                       Pose poseOut, ItemOrientation itemOrientationOut)
        {
            // The fifth argument is the action code, as in RegisterPose: 1 here.
            return AgapiNative.RegisterTransition((uint)poseIn, (uint)itemOrientationIn,
                                                  (uint)poseOut, (uint)itemOrientationOut, 1) == 0;
        }

        public bool RegisterTransition(Pose poseIn, Orientation orientationIn, float startAngleIn, float endAngleIn,
                                       Pose poseOut, Orientation orientationOut, float startAngleOut, float endAngleOut)
        {
            // Each side of the transition gets its own orientation and angle range, converted
            // separately.
            var itemInOrientation = AgapiNative.GetItemOrientation(orientationIn, startAngleIn, endAngleIn);
            var itemOutOrientation = AgapiNative.GetItemOrientation(orientationOut, startAngleOut, endAngleOut);

            return RegisterTransition(poseIn, itemInOrientation, poseOut, itemOutOrientation);
        }

        public bool RegisterTransition(Pose poseIn, Orientation orientationIn, float angleIn,
                                       Pose poseOut, Orientation orientationOut, float angleOut)
        {
            return RegisterTransition(poseIn, orientationIn, angleIn, angleIn,
                                      poseOut, orientationOut, angleOut, angleOut);
        }
        public bool RegisterTransition(Pose poseIn, Orientation orientationIn,
                                       Pose poseOut, Orientation orientationOut)
        {
            return RegisterTransition(poseIn, orientationIn, 0.0f, poseOut, orientationOut, 0.0f);
        }

        public bool RegisterTransition(Pose poseIn, Pose poseOut)
        {
            // The shortest overload uses Orientation.BOTH with angle 0 on both sides.
            return RegisterTransition(poseIn, Orientation.BOTH, poseOut, Orientation.BOTH);
        }

        /** <summary>Unregistration of transitions</summary> */
        public bool UnregisterTransition(Pose poseIn, ItemOrientation itemOrientationIn,
                                         Pose poseOut, ItemOrientation itemOrientationOut)
        {
            // Action -1 removes only the matching transition.
            return AgapiNative.RegisterTransition((uint)poseIn, (uint)itemOrientationIn,
                                                  (uint)poseOut, (uint)itemOrientationOut, -1) == 0;
        }

        public bool UnregisterTransition(Pose poseIn, Orientation orientationIn, float startAngleIn, float endAngleIn,
                                         Pose poseOut, Orientation orientationOut, float startAngleOut, float endAngleOut)
        {
            var itemInOrientation = AgapiNative.GetItemOrientation(orientationIn, startAngleIn, endAngleIn);
            var itemOutOrientation = AgapiNative.GetItemOrientation(orientationOut, startAngleOut, endAngleOut);

            return UnregisterTransition(poseIn, itemInOrientation, poseOut, itemOutOrientation);
        }



        public bool UnregisterTransition(Pose poseIn, Orientation orientationIn, float angleIn,
                                         Pose poseOut, Orientation orientationOut, float angleOut)
        {
            return UnregisterTransition(poseIn, orientationIn, angleIn, angleIn,
                                        poseOut, orientationOut, angleOut, angleOut);
        }
        public bool UnregisterTransition(Pose poseIn, Orientation orientationIn,
                                         Pose poseOut, Orientation orientationOut)
        {
            return UnregisterTransition(poseIn, orientationIn, 0.0f, poseOut, orientationOut, 0.0f);
        }

        public bool UnregisterTransition(Pose poseIn, Pose poseOut)
        {
            return UnregisterTransition(poseIn, Orientation.BOTH, poseOut, Orientation.BOTH);
        }

        public bool UnregisterAllTransitions()
        {
            // All-zero pose, orientation and action arguments clear every transition.
            return AgapiNative.RegisterTransition(0, 0, 0, 0, 0) == 0;
        }

        /** <summary>Registration of paths</summary> */
        public virtual bool RegisterPath(Pose pose, ItemOrientation itemOrientation, Path path)
        {

            // For M001, the caller's orientation is replaced with ALL before registering, and
            // UnregisterPath does the same.
            if (pose == Pose.M001) {
                itemOrientation = ItemOrientation.ALL;
            }

            // The path argument is cast to uint and passed alongside pose and orientation, with
            // action 1.
            return AgapiNative.RegisterPath((uint)pose, (uint)itemOrientation, (uint)path, 1) == 0;
        }

        /// <summary>
        /// There is no pose-only path overload. The shortest form still needs an orientation, and
        /// it uses angle 0.
        /// </summary>
        public bool RegisterPath(Pose pose, Orientation orientation, float startAngle, float endAngle, Path path)
        {
            var itemOrientation = AgapiNative.GetItemOrientation(orientation, startAngle, endAngle);
            return RegisterPath(pose, itemOrientation, path);
        }


        public bool RegisterPath(Pose pose, Orientation orientation, float angle, Path path)
        {
            return RegisterPath(pose, orientation, angle, angle, path);
        }

        public bool RegisterPath(Pose pose, Orientation orientation, Path path)
        {
            return RegisterPath(pose, orientation, 0.0f, path);
        }

        /** <summary>Unregistration of paths</summary> */
        public virtual bool UnregisterPath(Pose pose, ItemOrientation itemOrientation, Path path)
        {
            // Mirrors RegisterPath, so that an M001 path registered with any orientation can be
            // removed with any orientation.
            if (pose == Pose.M001) {
                itemOrientation = ItemOrientation.ALL;
            }
            // Action -1 on the same native entry point that RegisterPath uses.
            return AgapiNative.RegisterPath((uint)pose, (uint)itemOrientation, (uint)path, -1) == 0;
        }

        public bool UnregisterPath(Pose pose, Orientation orientation, float startAngle, float endAngle, Path path)
        {
            var itemOrientation = AgapiNative.GetItemOrientation(orientation, startAngle, endAngle);
            return UnregisterPath(pose, itemOrientation, path);
        }

        public bool UnregisterPath(Pose pose, Orientation orientation, float angle, Path path)
        {
            return UnregisterPath(pose, orientation, angle, angle, path);
        }
        public bool UnregisterPath(Pose pose, Orientation orientation, Path path)
        {
            return UnregisterPath(pose, orientation, 0.0f, path);
        }
        public virtual bool UnregisterAllPaths()
        {
            // All-zero arguments clear every path registration.
            return AgapiNative.RegisterPath(0, 0, 0, 0) == 0;
        }

        /** <summary>Parent-child relations</summary> */
        public bool RegisterChildPose(Pose parent, ItemOrientation parentItemOrientation, Pose child, float x, float y, float width, float height)
        {
            // Records whether this call registered the parent itself, so that only a registration
            // made here is undone on failure.
            var addParent = false;
            // Only P002 and X001 parents are registered here. Any other parent pose must already
            // be registered by the caller.
            if (parent == Pose.P002 || parent == Pose.X001)
            {
                // A failed parent registration does not stop the attempt. The child is still sent
                // to the native side, and addParent stays false.
                if (RegisterPose(parent, parentItemOrientation))
                {
                    addParent = true;
                }
            }

            // The x, y, width and height values describe the child region relative to the parent.
            // They are passed through without any checks.
            if (AgapiNative.RegisterChildPose((uint)child, (uint)parent, x, y, width, height, 1) != 0)
            {
                if (addParent)
                {
                    // Rollback: removes the parent registration made above, so a failed child does
                    // not leave a parent registered.
                    UnregisterPose(parent, parentItemOrientation);
                }
                return false;
            }
            return true;
        }

        public bool RegisterChildPose(Pose parent, Orientation parentOrientation, float startAngle, float endAngle, Pose child, float x, float y, float width, float height)
        {
            // The angles apply to the parent's orientation only. The child takes no orientation of
            // its own.
            var itemOrientation = AgapiNative.GetItemOrientation(parentOrientation, startAngle, endAngle);
            return RegisterChildPose(parent, itemOrientation, child, x, y, width, height);
        }

        public bool RegisterChildPose(Pose parent, Orientation parentOrientation, float angle, Pose child, float x, float y, float width, float height)
        {
            return RegisterChildPose(parent, parentOrientation, angle, angle, child, x, y, width, height);
        }
        public bool RegisterChildPose(Pose parent, Orientation parentOrientation, Pose child, float x, float y, float width, float height)
        {
            return RegisterChildPose(parent, parentOrientation, 0.0f, child, x, y, width, height);
        }

        public bool RegisterChildPose(Pose parent, Orientation parentOrientation, Pose child)
        {
            // Without a region, the child gets x=0, y=0, width=1 and height=1.
            return RegisterChildPose(parent, parentOrientation, child, 0.0f, 0.0f, 1.0f, 1.0f);
        }

        public bool RegisterChildPose(Pose parent, ItemOrientation parentItemOrientation, Pose child)
        {
            // Same default region as the Orientation overload, but takes an ItemOrientation
            // directly.
            return RegisterChildPose(parent, parentItemOrientation, child, 0.0f, 0.0f, 1.0f, 1.0f);
        }

        public bool UnregisterChildPose(Pose parent, ItemOrientation parentItemOrientation, Pose child) {
            // Any non-zero parent is unregistered here, not only P002 or X001. The result of that
            // step is discarded.
            if (parent != 0) {
                UnregisterPose(parent, parentItemOrientation);
            }
            // The region is ignored on removal, so zeros are sent with action -1. Only this child
            // result decides the return value.
            return AgapiNative.RegisterChildPose((uint)child, (uint)parent, 0.0f, 0.0f, 0.0f, 0.0f, -1) == 0;
        }

        public bool UnregisterChildPose(Pose parent, Orientation parentOrientation, float startAngle, float endAngle, Pose child)
        {
            var itemOrientation = AgapiNative.GetItemOrientation(parentOrientation, startAngle, endAngle);
            return UnregisterChildPose(parent, itemOrientation, child);
        }

        public bool UnregisterChildPose(Pose parent, Orientation parentOrientation, float angle, Pose child)
        {
            return UnregisterChildPose(parent, parentOrientation, angle, angle, child);
        }
        public bool UnregisterChildPose(Pose parent, Orientation parentOrientation, Pose child)
        {
            return UnregisterChildPose(parent, parentOrientation, 0.0f, child);
        }


        /** <summary>User defined Panel set and marker formatting</summary> */
        public bool AddPanelSet(Pose pose, string format, string payload_start, int no_panels)
        { return AgapiNative.AddPanelSet((uint)pose, format, payload_start, no_panels) == 0; }

        public bool RemovePanelSet(Pose pose, string payload_start)
        { return AgapiNative.RemovePanelSet((uint)pose, payload_start) == 0; }

        /// <summary>
        /// Opaque format string passed to the native marker format calls. Add and remove use the
        /// same constant, so the removal matches what was added.
        /// </summary>
        private const string DEFAULT_MARKER_FORMAT = "0204060405ZA3E42Z4A04ZFZFZ78241Z44D42Z3202Z64D42FFFFF941010202zFFFFF941Z470Cz20202Z670CZ58241030202Z68241Z4FA41Z3202z";
        public bool AddDefaultMarkerFormat()
        { return AgapiNative.AddMarkerFormat(DEFAULT_MARKER_FORMAT) == 0; }
        public bool AddMarkerFormat(string format)
        { return AgapiNative.AddMarkerFormat(format) == 0; }

        /// <summary>
        /// Removal matches on the format string, so it needs the same text that was passed to
        /// AddMarkerFormat.
        /// </summary>
        public bool RemoveMarkerFormat(string format)
        { return AgapiNative.RemoveMarkerFormat(format) == 0; }        
        public bool RemoveDefaultMarkerFormat()
        { return AgapiNative.RemoveMarkerFormat(DEFAULT_MARKER_FORMAT) == 0; }


        /** <summary>Setting sensitivity and performance</summary> */
        public bool SetSensitivity(uint sensitivity)
        { return AgapiNative.SetSensitivity(sensitivity) == 0; }
        public bool SetTracking(bool enable)
        {
            // Native boolean-style settings take 1u for on and 0u for off. The other toggles below
            // follow the same pattern.
            return AgapiNative.SetTracking(enable ? 1u : 0u) == 0;
        }
        public bool SetMultiThreading(bool enable)
        {
            return AgapiNative.SetMultiThreading(enable ? 1u : 0u) == 0;
        }

        public bool SetDetectBothHands(Pose pose, bool enable)
        {
            // Sets the forced orientations mask for this one pose to ItemOrientation.ALL when
            // enabled, or clears it with 0 when disabled.
            return AgapiNative.SetForcedOrientationsMask((uint)pose, (uint)ItemOrientation.ALL, enable ? 1u : 0u) == 0;
        }

        public bool SetFiltering(bool enable)
        { return AgapiNative.SetFiltering(enable ? 1u : 0u) == 0; }

        /// <summary>
        /// Returns nothing, so a native failure here cannot be seen by the caller.
        /// </summary>
        public void SetFilteringFactor(float factor)
        { AgapiNative.SetFilteringFactor(factor); }
        public bool SetSearchSizeFactor(float factor)
        { return AgapiNative.SetSearchSizeFactor(factor) == 0; }
        /// <summary>
        /// Passes a signed 32-bit factor to the native side, and returns false on any non-zero
        /// result code.
        /// </summary>
        public bool SetDownscaleFactor(Int32 factor)
        { return AgapiNative.SetDownscaleFactor(factor) == 0; }

        /* <summary>Planar object settings</summary> */
        public bool SetPlanarKeyframePeriod(Pose pose, float period)
        { return AgapiNative.SetPlanarKeyframePeriod((uint)pose, period) == 0; }
        /// <summary>
        /// Like SetFilteringFactor, this discards the native result. It passes an int 1 or 0
        /// instead of a uint.
        /// </summary>
        public void SetPlanarAlternateMode(bool enable)
        { AgapiNative.SetPlanarAlternateMode(enable ? 1 : 0); }
        
   
        public void Detect(Frame frame)
        {

            //Detect and fetch the events
            AgapiNative.Event[] events = AgapiNative.Detect(frame);
            // No detection ran for a frame without an image: no events, and the poses stay current.
            if (events != null)
                triggerEvents(events);
        }

        /* <summary>For internal testing - you shouldn't need to access this</summary> */
        internal void triggerEvents(AgapiNative.Event[] events)
        {
            // Lost-pose and pose events always fire before transition events, and transition
            // events before path events, within one frame.
            triggerPoseEvents(events);
            triggerTransitionEvents(events);
            triggerPathEvents(events);
        }

        
        /// <summary>
        /// Attaches each pose event to its parent's childEvents, but only when the parent was found
        /// in the same frame. A child whose parent is missing stays unlinked and is still reported.
        /// </summary>
        private void linkParentChildEvents(List<PoseEvent> events)
        {
            foreach (PoseEvent childEvent in events)
            {
                uint parentID = childEvent.parentId;

                // A parentId of 0 means the pose has no parent.
                if (parentID == 0)
                    continue;

                // Linear search for every child, so linking costs the number of children times the
                // number of events.
                PoseEvent parentEvent = findParentEvent(events, parentID);
                if (parentEvent == null)
                    continue;

                parentEvent.childEvents.Add(childEvent);
            }
        }

        PoseEvent findParentEvent(List<PoseEvent> events, uint id)
        {
            // Returns the first match, so if ids repeat within one frame, the earliest event gets
            // the children.
            foreach (PoseEvent e in events)
                if (e.id == id)
                    return e;

            return null;
        }

        void triggerPoseEvents(AgapiNative.Event[] events)
        {
            // With no subscriber to either event, currentPoses is not updated, and the first frame
            // after someone subscribes reports every pose as new.
            if (onPoseEvent == null && onPoseLostEvent == null)
                return;

            // Only POSE events are kept here. Transition and path events are handled by the other
            // trigger methods from the same array.
            List<PoseEvent> newPoses = new List<PoseEvent>();
            foreach (AgapiNative.Event e in events)
                if (e.type == (uint)EventType.POSE)
                    newPoses.Add(new PoseEvent(e));

            // Linking happens before any event is raised, so handlers see childEvents already
            // filled.
            linkParentChildEvents(newPoses);

            //Process lost poses:
            List<uint> oldPosesIDs = new List<uint>(currentPoses.Keys);

            //Remove detected marker IDs from the list of old IDs
            foreach (PoseEvent e in newPoses)
                oldPosesIDs.Remove(e.id);

            //The remaining poses are the lost poses
            foreach (uint lostPoseId in oldPosesIDs)
            {
                // The lost event carries the last PoseEvent stored for that id, which comes from
                // an earlier frame.
                PoseEvent lostPose = currentPoses[lostPoseId];

                if (onPoseLostEvent != null)
                    onPoseLostEvent(lostPose);

                // Removal happens even when there are no lost-pose subscribers, so the map stays
                // in step with the current frame.
                currentPoses.Remove(lostPoseId);

            }

            //Process the new poses
            foreach (PoseEvent poseEvent in newPoses)
            {

                // Checked before the store below. For example, with {5, 7} stored and a frame
                // holding 7 and 9, 5 is reported lost, 7 fires with isNew false, and 9 fires with
                // isNew true.
                bool isNewPose = !currentPoses.ContainsKey(poseEvent.id);
                // Stored even without an onPoseEvent subscriber, so the lost-pose tracking stays
                // correct. A repeated id in one frame overwrites the entry and fires again with
                // isNew false.
                currentPoses[poseEvent.id] = poseEvent;
                if (onPoseEvent != null)
                    onPoseEvent(poseEvent, isNewPose);
            }
        }

        void triggerTransitionEvents(AgapiNative.Event[] events)
        {
            // Transitions keep no state between frames, so skipping the work when there are no
            // subscribers loses nothing.
            if (onTransitionEvent == null)
                return;

            // Each TRANSITION event is wrapped in a new TransitionEvent and raised in the order
            // the native array returned them.
            foreach (AgapiNative.Event e in events)
                if (e.type == (uint)EventType.TRANSITION)
                    onTransitionEvent(new TransitionEvent(e));
        }

        void triggerPathEvents(AgapiNative.Event[] events)
        {
            // Same as transitions: no per-frame state, so the whole pass is skipped when there are
            // no subscribers.
            if (onPathEvent == null)
                return;

            // Each PATH event is wrapped in a new PathEvent and raised in native array order.
            foreach (AgapiNative.Event e in events)
                if (e.type == (uint)EventType.PATH)
                    onPathEvent(new PathEvent(e));
        }
    }
}
