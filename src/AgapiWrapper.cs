using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

namespace Melreren
{
    /// <summary>
    /// Holder class for rectangle in 3D space.
    /// </summary>
    public class Rect3dF
    {
        /// <summary>
        /// X-coordinate of center of rectangle, values may be positive or negative and varying scale dep on the object
        /// </summary>
        public float centerX;
        /// <summary>
        /// Y-coordinate of center of rectangle, values may be positive or negative and varying scale dep on the object
        /// </summary>
        public float centerY;
        /// <summary>
        /// Z-coordinate of center of rectangle, values may be positive or negative and varying scale dep on the object
        /// </summary>
        public float centerZ;


        /// <summary>
        /// Width of rectangle
        /// </summary>
        public float width;
        /// <summary>
        /// Height of rectangle
        /// </summary>
        public float height;
        /// <summary>
        /// Quaternion of the rectangle
        /// Qaternion for x and y axis in right handed coordinate system as seen from camera are given.
        ///The orientation is defined as seen from a viewer which is place on the camera position 
        ///and looking at the frame in its normal direction.
        ///Image X-Axis: Positive direction is to the right of the viewer.
        ///Image Y-Axis: Positive direction is to the down of the viewer.
        ///U Axis Vector from origin of coordinate in positive image Y direction 
        ///V Axis Vector from origin of coordinate in positive image X direction
        ///Rotation presumes that initial rotation (0 degrees) aligns U to image X axis and V to image Y axis. 
        ///Normal is given by signed cross product of the two vectors as U x V. So rotation will be in right hand coordinates will be counter clockwise in the view of the camera.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] q;

        /// <summary>
        /// Copies a native rectangle into managed fields; q is assigned from the native struct, not
        /// filled element by element.
        /// </summary>
        internal Rect3dF(AgapiNative.Rect3dF rect)
        {
            centerX = rect.x;
            centerY = rect.y;
            centerZ = rect.z;
            width = rect.width;
            height = rect.height;
            // ToString and GetRotation index q[0]..q[3], so they assume the native struct supplied
            // four elements.
            q = rect.q;
        }

        /// <summary>
        /// Left-coordinate of rectangle, may be either positive or negative
        /// </summary>
        public float left
        {
            // The edges are center plus or minus half the size, e.g. centerX=10 and width=4 give
            // left=8 and right=12.
            get { return centerX - width / 2; }
        }

        /// <summary>
        /// Top-coordinate of rectangle, may be either positive or negative
        /// </summary>
        public float top
        {
            // Top is the smaller Y because image Y points down, e.g. centerY=5 and height=2 give
            // top=4 and bottom=6.
            get { return centerY - height / 2; }
        }

        /// <summary>
        /// Bottom-coordinate of rectangle, may be either positive or negative
        /// </summary>
        public float bottom
        {
            get { return centerY + height / 2; }
        }

        /// <summary>
        /// Right-coordinate of rectangle, may be either positive or negative
        /// </summary>
        public float right
        {
            get { return centerX + width / 2; }
        }


        public override string ToString()
        {
            return string.Format("Rect3dF[x={0}, y={1}, z={2}, q=[{3} {4} {5} {6}], width={7}, height={8}]", centerX, centerY, centerZ, q[0], q[1], q[2], q[3], width, height);
        }
    }

    /// <summary>
    /// Holder class for Agapi pose.
    /// </summary>
    public class PoseEvent
    {
        /// <summary>
        /// Unique ID for the pose.
        /// </summary>
        public readonly UInt32 id;

        /// <summary>
        /// Unique ID for the parents (if top level pose, it's own ID).
        /// </summary>
        public readonly UInt32 parentId;

        /// <summary>
        /// Semantic pose interpreted by Agapi from input image.
        /// </summary>
        public readonly Pose pose;

        /// <summary>
        /// Left/Right orientation of the of hands.
        /// </summary>
        public readonly Orientation orientation;

        /// <summary>
        /// Roll angle of the pose.
        /// </summary>
        public readonly float angle;

        /// <summary>
        /// String data in for the pose from the object colors.
        /// </summary>
        public readonly string data;

        /// <summary>
        /// Relative image coordinates for pose results.
        /// </summary>
        public readonly Rect3dF relativeImage;

        /// <summary>
        /// Absolute camera coordinates for pose results
        /// </summary>
        public readonly Rect3dF absoluteCamera;

        /// <summary>
        /// Absolute area coordinates for pose results
        /// </summary>
        public readonly Rect3dF relativeArea;

        /// <summary>
        /// Holder variable for finger clicks, by default false
        /// </summary>
        public readonly Boolean fingerClicked;

        /// <summary>
        /// List of sub-pose events of this pose event.
        /// </summary>
        public List<PoseEvent> childEvents = new List<PoseEvent>();

        /// <summary>
        /// Builds a pose from one native item; the orientation flags are reduced to one hand side
        /// and one of three fixed angles.
        /// </summary>
        internal PoseEvent(AgapiNative.Item item)
        {
            id = item.uid;
            parentId = item.parent_uid;
            pose = (Pose)item.pose;
            ItemOrientation orientation = (ItemOrientation)item.orientation;
            // Any item without the LEFT bit, including one with no side flag at all, is reported
            // as RIGHT.
            if ((orientation & ItemOrientation.LEFT) != 0)
            {
                this.orientation = Orientation.LEFT;
            }
            else
            {
                this.orientation = Orientation.RIGHT;
            }
            // The checks run in order HORIZONTAL, OBLIQUE, VERTICAL, so when several bits are set
            // the first match wins; with none set, angle keeps its default of 0.
            if ((orientation & ItemOrientation.HORIZONTAL) != 0)
            {
                this.angle = 0f;
            }
            else if ((orientation & ItemOrientation.OBLIQUE) != 0)
            {
                this.angle = 45f;
            }
            else if ((orientation & ItemOrientation.VERTICAL) != 0)
            {
                this.angle = 90f;
            }

            this.data = item.object_string;
            relativeImage = new Rect3dF(item.rel_image);
            absoluteCamera = new Rect3dF(item.abs_camera);
            relativeArea = new Rect3dF(item.rel_area);
            // A click is read only for pose P501 and only from bit 0 of property_flags; for every
            // other pose fingerClicked stays false.
            if (pose == Pose.P501 && (item.property_flags & 1) > 0)
                fingerClicked = true;
            else
                fingerClicked = false;
        }

        /// <summary>
        /// The item is converted by the chained constructor before the type is checked, so a wrong
        /// event type throws only after that work is done.
        /// </summary>
        internal PoseEvent(AgapiNative.Event e) : this(e.item)
        {
            if (e.type != (uint)EventType.POSE)
            {
                throw new ArgumentException("Invalid EventType: " + e.type);
            }

            
        }

        public override string ToString()
        {
            if (fingerClicked)
                return string.Format("PoseEvent[id={0} is clicked, pose={1}, parent={2} orientation={3}, angle={4}, relativeImage={5}, absoluteCamera={6}, relativeArea={7}, data={8}]", id, pose, parentId, orientation, angle, relativeImage, absoluteCamera, relativeArea, data);
            else
                return string.Format("PoseEvent[id={0}, pose={1}, parent={2} orientation={3}, angle={4}, relativeImage={5}, absoluteCamera={6}, relativeArea={7}, data={8}]", id, pose, parentId, orientation, angle, relativeImage, absoluteCamera, relativeArea, data);
        }

        /// <summary>
        /// Helper for checking if the event equals to given pose
        /// </summary>
        /// <param name="pose"></param>
        /// <returns></returns>
        public bool Equals(Pose pose)
        {
            return this.pose == pose;
        }

        /// <summary>
        /// Helper for checking if the event equals to given pose and orientation
        /// </summary>
        /// <param name="pose"></param>
        /// <param name="orientation"></param>
        /// <returns></returns>
        public bool Equals(Pose pose, Orientation orientation)
        {
            // Orientation is tested as a bit mask, so a caller can pass a combined value to accept
            // either hand.
            return this.pose == pose && (this.orientation & orientation) != 0;
        }

        /// <summary>
        /// Helper for checking specific angle orientation
        /// </summary>
        /// <param name="pose"></param>
        /// <param name="orientation"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public bool Equals(Pose pose, Orientation orientation, float angle)
        {
            // A single angle is treated as a range of width zero, so it matches only that exact
            // value: 0, 45 or 90.
            return Equals(pose, orientation, angle, angle);
        }

        /// <summary>
        /// Helper for checking specific angle range
        /// </summary>
        /// <param name="pose"></param>
        /// <param name="orientation"></param>
        /// <param name="startAngle"></param>
        /// <param name="endAngle"></param>
        /// <returns></returns>
        public bool Equals(Pose pose, Orientation orientation, float start_angle, float end_angle)
        {
            // The checks are pose, then hand side, then an inclusive angle range; for example a
            // range of 0 to 45 accepts both horizontal and oblique poses.
            if (this.pose != pose)
            {
                return false;
            }
            else if ((this.orientation & orientation) == 0)
            {
                return false;
            }
            else if (angle < start_angle || angle > end_angle)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holder class for Agapi Transition event.
    /// </summary>
    public class TransitionEvent
    {
        /// <summary>
        /// Pose event of starting pose.
        /// </summary>
        public readonly PoseEvent poseIn;

        /// <summary>
        /// Pose event of ending pose.
        /// </summary>
        public readonly PoseEvent poseOut;


        /// <summary>
        /// Constructor for the Transition event
        /// </summary>
        /// <param name="e"></param>
        internal TransitionEvent(AgapiNative.Event e)
        {
            // A transition carries two items: itemOld is the starting pose and item is the ending
            // pose.
            if (e.type != (uint)EventType.TRANSITION)
            {
                throw new System.ArgumentException("Invalid EventType: " + e.type);
            }

            poseIn = new PoseEvent(e.itemOld);
            poseOut = new PoseEvent(e.item);
        }


        public override string ToString()
        {
            return string.Format("TransitionEvent[in={0}, out={1}]", poseIn, poseOut);
        }


        /// <summary>
        /// Helper for checking if the event equals with given poses
        /// </summary>
        public bool Equals(Pose fromPose, Pose toPose)
        {
            return poseIn.Equals(fromPose) && poseOut.Equals(toPose);
        }

        /// <summary>
        /// Helper for checking if the event equals with given poses and orientations
        /// </summary>
        public bool Equals(Pose fromPose, Orientation fromOrientation, Pose toPose, Orientation toOrientation)
        {
            return poseIn.Equals(fromPose, fromOrientation) && poseOut.Equals(toPose, toOrientation);
        }

        /// <summary>
        /// Helper for checking if the event equals with given poses, orientations and angles
        /// </summary>
        public bool Equals(Pose fromPose, Orientation fromOrientation, float fromAngle, Pose toPose, Orientation toOrientation, float toAngle)
        {
            return poseIn.Equals(fromPose, fromOrientation, fromAngle) && poseOut.Equals(toPose, toOrientation, toAngle);
        }

        /// <summary>
        /// Helper for checking if the event equals with given poses, orientations and angle ranges
        /// </summary>
        public bool Equals(Pose fromPose, Orientation fromOrientation, float fromStartAngle, float fromEndAngle, Pose toPose, Orientation toOrientation, float toStartAngle, float toEndAngle)
        {
            return poseIn.Equals(fromPose, fromOrientation, fromStartAngle, fromEndAngle) && poseOut.Equals(toPose, toOrientation, toStartAngle, toEndAngle);
        }
    }

    /// <summary>
    /// Holder class for Agapi path event.
    /// </summary>
    public class PathEvent
    {
        /// <summary>
        /// Path type.
        /// </summary>
        public readonly Path pathType;

        /// <summary>
        /// Path motion data in 3-dimensional space.
        ///<example>
        ///For example, you can get changes of your in hand pose in 3-dimensional space, x, y, z and use it for controlling something in the Unity environment.
        ///<br/>
        /// See AgapiForUnity3D
        ///</example><br/><br/>
        ///So path motion represents the amount of movement from the starting  position to the end position in each direction.
        ///In Side gesture an in-hand object of volume X=84, Y=84, Z=9 is sliding on the table starting from right side slightly rotated to left to the left side slightly rotated to right. 
        ///If both poses are in horizontal, there is no roation and changing roation affects only of minor changes of the estimated center point of the sliding pose which is far corner of the object being pull from the left hand.
        /// </summary>
        public readonly float[] pathMotion;

        /// <summary>
        /// Starting pose of the event.
        /// </summary>
        public readonly PoseEvent poseStart;

        /// <summary>
        /// Ending pose of the event.
        /// </summary>
        public readonly PoseEvent poseEnd;

        /// <summary>
        /// A path event records the motion between a start pose, taken from itemOld, and an end
        /// pose, taken from item.
        /// </summary>
        internal PathEvent(AgapiNative.Event e)
        {
            if (e.type != (uint)EventType.PATH)
            {
                throw new System.ArgumentException("Invalid EventType: " + e.type);
            }

            pathType = (Path)e.path_type;
            // ToString reads three elements from pathMotion, so it expects at least x, y and z.
            pathMotion = e.path_motion;

            poseStart = new PoseEvent(e.itemOld);
            poseEnd = new PoseEvent(e.item);
        }


        public override string ToString()
        {
            return string.Format("PathEvent[path={0}, motion={1},{2},{3}, poseStart={4}, poseEnd={5}]", pathType, pathMotion[0], pathMotion[1], pathMotion[2], poseStart, poseEnd);
        }

        /// <summary>
        /// Helper for checking if post part of the Path event equals with given pose and path.
        /// </summary>
        public bool Equals(Pose pose, Path path)
        {
            // These helpers compare only the starting pose and the path type; the ending pose is
            // never checked.
            return poseStart.Equals(pose) && pathType == path;
        }

        /// <summary>
        /// Helper for checking if post part of the Path event equals with given pose, orientation and path.
        /// </summary>
        public bool Equals(Pose pose, Orientation orientation, Path path)
        {
            return poseStart.Equals(pose, orientation) && pathType == path;
        }

        /// <summary>
        /// Helper for checking if post part of the Path event equals with given pose, orientation, angle and path.
        /// </summary>
        public bool Equals(Pose pose, Orientation orientation, float angle, Path path)
        {
            return poseStart.Equals(pose, orientation, angle) && pathType == path;
        }

        /// <summary>
        /// Helper for checking if post part of the Path event equals with given pose, orientation, angle range and path.
        /// </summary>
        public bool Equals(Pose pose, Orientation orientation, float startAngle, float endAngle, Path path)
        {
            return poseStart.Equals(pose, orientation, startAngle, endAngle) && pathType == path;
        }
    }

    /// <summary>
    /// Default Unity extensions for Agapi -classes
    /// </summary>
    public static class UnityExtensions
    {
        /// <summary>
        /// Convert IAPI units directly to Unity3D units <see cref="UnityEngine.Vector3" />. Z-axis negative values denote to away from camera.
        /// </summary>
        public static Vector3 GetPosition(this PoseEvent e)
        {
            // Divides by 1000, so engine units are presumably millimetres and Unity units metres,
            // e.g. 250 becomes 0.25. Negating Y turns the image's downward Y into Unity's upward
            // Y.
            return new Vector3(e.absoluteCamera.centerX / 1000f, -e.absoluteCamera.centerY / 1000f, e.absoluteCamera.centerZ / 1000f);
        }

        /// <summary>
        /// Convert IAPI units directly to Unity3D units <see cref="UnityEngine.Quaternion" />. Also Converts handedness.
        /// </summary>
        public static Quaternion GetRotation(this PoseEvent e)
        {
            // The components are reordered and two are negated to move from the engine's
            // handedness to Unity's left-handed frame. This expects q to hold four values.
            var q = e.absoluteCamera.q;
            return new Quaternion(q[0], -q[3], -q[2], q[1]);
        }
    }
}
