using UnityEngine;
using System.Collections.Generic;

namespace Melreren
{

    /// <summary>
    /// Root object of the built-in profile JSON, read with JsonUtility; field names must match the
    /// JSON keys.
    /// </summary>
    [System.Serializable]
    public class AgapiProductProfiles
    {
        public List<Product> products;

        //IntrinsicDataVersion for native library
        public float version;
        [System.Serializable]
        public class Product
        {
            //array of product's available camera resolutions, extrinsic and intrinsics and possible frame transformations
            public List<Camera> cameras;
            //array of product's available display specs and extrinsic
            public List<Display> displays;
            //product manufacturer, for example "HTC"
            public string manufacturer;
            //possible strings for identifying exact product model
            public List<string> model;
            //possible names for device 
            public List<string> names;

                        
            [System.Serializable]
            public class Camera
            {
                /// <summary>
                /// Unique ID for the camera within product, enumarated from 0 to N.
                /// </summary>
                public string id;

                /// <summary>
                /// Available resolotions for camera
                /// </summary>
                public List<Resolution> resolutions;

                /// <summary>
                /// Extrinsic data
                /// </summary>
                public Transformation transformation;


                public override string ToString()
                {
                    return string.Format("id={0}\nresolutions=\n[{1}]\ntransformation=[{2}]", id, string.Join("\t\t\n", resolutions),transformation);
                }

                [System.Serializable]
                public class Resolution
                {
                    public int height;

                    /// <summary>
                    /// value of horizontal field of view in degrees behined height and width resolution parameters
                    /// </summary>
                    public float horizontalFOV;

                    /// <summary>
                    /// value of vertical field of view in degrees behind width and height resolution parameters
                    /// </summary>
                    public float verticalFOV;

                    public int width;

                    /// <summary>
                    /// Intrinsics, The layout of Linear Intrinsic Camera Characteristics are needed for native library all units are in pixels
                    /// [0]: focal point x value
                    /// [1]: focal point y value
                    /// [2]: projection center x value
                    /// [3]: projection center y value
                    /// </summary>
                    public List<float> LICC;
                    
                    /// <summary>
                    /// Inverse Linear Intrinsic Camera Characteristics (INICC) containing transformation between projected point (pixels) to world point (mm) is needed for native license
                    /// NICC is computed as inverse matrix of [[LICC[0], 0, LICC[2]], [0, LICC[1], LICC[3]], [0, 0, 1]].
                    /// Which transforms world coordinates to image coordinates [x,y,z] -> [p_x * x / z + c_x; p_y * y / z + c_y; z]
                    /// </summary>
                    public List<float> NICC;
                    
                    /// <summary>
                    /// Information needed for rotating input image frames to correct orientation before tracing if input images are rotated or flipped.
                    /// </summary>
                    public ImageTransformation imageTransformation;

                    public override string ToString()
                    {
                        return string.Format("[{0}x{1}]:\n\thFOV={2}, vFOV={3}\n\tLICC[]={{{4}}}\n\tNICC[]={{{5}}}", width, height, horizontalFOV, verticalFOV, string.Join(", ", LICC), string.Join(", ", NICC));
                    }

                    /// <summary>
                    /// Returns four zeros when the list does not hold exactly four values, so
                    /// callers cannot tell a missing entry from real zero values.
                    /// </summary>
                    public double[] GetLICC()
                    {
                        double[] icc = new double[4];
                        if (this.LICC.Count != 4)
                            return icc;
                        for (int i = 0; i < this.LICC.Count; i++)
                        {
                            icc[i] = this.LICC[i];
                        }
                        return icc;
                    }

                    /// <summary>
                    /// Expects a 4x4 matrix of 16 values; any other count gives an all-zero array.
                    /// </summary>
                    public double[] GetNICC()
                    {
                        double[] icc = new double[16];
                        if (this.NICC.Count != 16)
                            return icc;
                        for (int i = 0; i < this.NICC.Count; i++)
                        {
                            icc[i] = this.NICC[i];
                        }
                        return icc;
                    }
                }
            }
            [System.Serializable]
            public class Display
            {
                /// <summary>
                /// Unique ID for the display within product, enumarated from 0 to N.
                /// </summary>
                public string id;

                /// <summary>
                /// Projection parameters
                /// </summary>
                public Projection projection;

                /// <summary>
                /// Extrinsic data
                /// </summary>
                public Transformation transformation;

                public override string ToString()
                {
                    return string.Format("id={0}\nprojection: {1}\ntransformation: {2}", id, projection, transformation);
                }

                [System.Serializable]
                public class Projection
                {
                    /// <summary>
                    /// Projection transformation
                    /// </summary>
                    public TransformationMatrix transformation;

                    public override string ToString()
                    {
                        return string.Format("{0}", transformation);
                    }
                }
            }
        }

        [System.Serializable]
        public class Transformation
        {
            /// <summary>
            /// Translation between 3D coordinates in individual device in meteres with default order x,y,z.
            /// x positive direction: from screen to right is, y: up and z: back towards user.
            /// </summary>
            public List<float> translation;

            /// <summary>
            /// Rotation defined by quaternion between near left down corner of the screen it's center.
            /// Rotation alignes world x-axis with screen u-axis (from left to right along screen) and world y-axis with screen v-axis (from down to up along screen).
            /// left hand rotation rule is used.
            /// </summary>
            public List<float> rotation;

            public override string ToString()
            {
                return string.Format("T:  [{0}], q: [{1}]", string.Join(", ", translation), string.Join(", ", rotation));
            }

            /// <summary>
            /// Returns a zero vector unless exactly three values are present.
            /// </summary>
            public Vector3 GetTranslation()
            {
                Vector3 tran = new Vector3(0, 0, 0);
                if (translation.Count != 3)
                    return tran;
                for (int i = 0; i < translation.Count; i++)
                {
                    tran[i] = translation[i];
                }
                return tran;

            }

            /// <summary>
            /// The stored order is rotated on read: Unity index i takes element (i+1)%4, so stored
            /// [a,b,c,d] becomes x=b, y=c, z=d, w=a. This means the w component is stored first.
            /// </summary>
            public Quaternion GetRotation()
            {
                Quaternion rotate = Quaternion.identity;
                if (rotation.Count != 4)
                    return rotate;
                for (int i = 0; i < rotation.Count; i++)
                {
                    rotate[i] = rotation[(i+1)%4];
                }
                return rotate;
            }

            /// <summary>
            /// Builds the matrix with unit scale from the translation and rotation, using their
            /// fallbacks when a list has the wrong length.
            /// </summary>
            public Matrix4x4 GetMatrix()
            {
                return Matrix4x4.TRS(this.GetTranslation(), this.GetRotation(), new Vector3(1, 1, 1));
            }
        }
        [System.Serializable]
        public class TransformationMatrix
        {
            /// <summary>
            /// Projection matrix between camera and display point by points, M * p_cam = p_screen
            /// Layour of the matrix: [m11, m21, m31, m41, m12, ..., m42, ..., m44]
            /// mNM -> position m at row N column M -> M * p_cam = p_screen -> m11 * x + m12 * y + m13 * z + m14, m21 * x + m22 * y +m23 * z + m24, m31 * x + m32 * y + m33 *z + m34
            /// p_cam: position of point in camera coordinates same units as camera z per display.
            /// p_screen: projected position on screen.
            /// </summary>
            public List<float> matrix;
            public override string ToString()
            {
                return string.Format("M=[{0}]", string.Join(", ", matrix));
            }

            public Matrix4x4 GetMatrix()
            {
                return CalibrationReader.GetMatrix4x4(matrix);
            }
        }

        [System.Serializable]
        public class ImageTransformation
        {
            /// <summary>
            /// Was the image flipped vertically before frame feeding, when tracing
            /// </summary>
            public bool verticalFlip = false;

            /// <summary>
            /// Was the image flipped horizontally before frame feeding, when tracing
            /// </summary>
            public bool horizontalFlip = false;

            /// <summary>
            /// Was the image rotated some angle happening before frame feeding, when tracing
            /// </summary>
            public float angle = 0.0f;

            /// <summary>
            /// Turns the rotation and flips into one frame origin code: the rotation sets a base
            /// value, then the horizontal flip toggles bit 1 and the vertical flip toggles bit 0.
            /// </summary>
            public byte GetFrameOrigin()
            {
                byte frameOrigin = 0;
                // Negative angles are wrapped once, e.g. -90 becomes 270. This writes the wrapped
                // value back into the field.
                if (this.angle < 0)
                    this.angle = 360 + this.angle;

                // The angle is cut to an int, and only 0, 90, 180 and 270 map to a code; any other
                // value falls back to 0 (no rotation).
                switch ((int)this.angle)
                {
                    case 0:
                        break;
                    case 90:
                        frameOrigin = 5;
                        break;
                    case 180:
                        frameOrigin = 3;
                        break;
                    case 270:
                        frameOrigin = 6;
                        break;
                    default:
                        break;
                }
                // Example: a 180 rotation gives code 3, and adding a horizontal flip gives 3 ^ 2 =
                // 1.
                if (this.horizontalFlip)
                    frameOrigin = (byte)(frameOrigin ^ 2);
                if (this.verticalFlip)
                    frameOrigin = (byte)(frameOrigin ^ 1);

                return frameOrigin;
            }

            public override string ToString()
            {
                return string.Format("verticalFlip={0}, horizontalFlip={1}, angle={2}", verticalFlip, horizontalFlip, angle);
            }
        }
    }
}
