/*
 * Reads 4x4 calibration matrices for the left eye, right eye and PMD sensor from JSON files via
 * Unity's JsonUtility. The public getters pick a file name, resolving it through UnityAgapi on
 * Android, and pass it to GetCalibrationMatrixType. That method reads and parses the file, picks
 * one section by CalibrationType and turns its float list into a Matrix4x4 with GetMatrix4x4.
 * Every failure path logs and returns false rather than throwing.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;

namespace Melreren
{
    public static class CalibrationReader
    {
        [Serializable]
        public class CalibrationFile
        {
            [Serializable]
            public class CalibratedData
            {
                public List<float> matrix;         // Transformation matrix
                public UInt64 timestamp;           // Calibration time
                public float error;                // Calibration error
                public List<float> pointsFrom;
                public List<float> pointsTo;

                public override string ToString()
                {
                    // String.Join is given the lists directly, so the output assumes matrix,
                    // pointsFrom and pointsTo are all set.
                    return String.Format("M=[{0}]\nFrom=[{1}]\nTo: [{2}]\nError: {3}\nTimestamp: {4}", String.Join(", ", matrix), String.Join(", ", pointsFrom), String.Join(", ", pointsTo), error, timestamp);
                }
            }

            /// <summary>
            /// JsonUtility matches JSON keys to these field names, so the file's sections must be
            /// named hololens, pmd, left and right.
            /// </summary>
            public CalibratedData hololens = null;
            public CalibratedData pmd = null;
            public CalibratedData left = null;
            public CalibratedData right = null;

            public String ToJsonString()
            {
                // The false argument turns off pretty-printing, so the JSON comes out on a single
                // line.
                return JsonUtility.ToJson(this, false);
            }
        }

        public enum CalibrationType : int
        {
            LEFT_EYE = 0,
            RIGHT_EYE = 1,
            PMD_SENSOR = 2,
            HOLOLENS_SENSOR = 3
                }

        /// <summary>
        /// Relative names; outside Android they resolve against the process working directory.
        /// </summary>
        const String EYE_CALIBRATION_FILE = "eye-calibration.json";
        const String CAMERA_CALIBRATION_FILE = "camera-calibration.json";

        /// <summary>
        /// Reads both eye matrices from the eye calibration file; on Android the file name is first
        /// passed through UnityAgapi.GetAndroidInternalFile.
        /// </summary>
        public static bool GetEyesMatrices(out Matrix4x4 Left, out Matrix4x4 Right)
        {
            String CalibFilePath = EYE_CALIBRATION_FILE;

            if (Application.platform == RuntimePlatform.Android)
            {
                CalibFilePath = UnityAgapi.GetAndroidInternalFile(EYE_CALIBRATION_FILE);
            }

            // Pass the filePath to retrive JSON file
            return GetEyesMatrices(CalibFilePath, out Left, out Right);
        }

        /// <summary>
        /// Returns true only if both sections are found. The right eye is tried only after the left
        /// succeeds, so a missing left section leaves Right as identity. Each call reads and parses
        /// the file again.
        /// </summary>
        public static bool GetEyesMatrices(String FilePath, out Matrix4x4 Left, out Matrix4x4 Right)
        {
            bool result = false;
            
            // read json file
            Left = Matrix4x4.identity;
            Right = Matrix4x4.identity;

            result = GetCalibrationMatrixType(FilePath, CalibrationType.LEFT_EYE, out Left);
            return result && GetCalibrationMatrixType(FilePath, CalibrationType.RIGHT_EYE, out Right);
        }

        /// <summary>
        /// Reads the PMD sensor matrix from the camera calibration file, resolving the path the
        /// same way as GetEyesMatrices.
        /// </summary>
        public static bool GetCalibrationMatrix(out Matrix4x4 Calibration)
        {
            String CalibFilePath = CAMERA_CALIBRATION_FILE;

            if (Application.platform == RuntimePlatform.Android)
            {
                CalibFilePath = UnityAgapi.GetAndroidInternalFile(CAMERA_CALIBRATION_FILE);
            }

            // Pass the filePath to retrive JSON file
            return GetCalibrationMatrix(CalibFilePath, CalibrationType.PMD_SENSOR, out Calibration);
        }

        /// <summary>
        /// Rejects the eye types, returning Matrix4x4.zero and false. HOLOLENS_SENSOR passes this
        /// check but always yields false further on.
        /// </summary>
        public static bool GetCalibrationMatrix(String FilePath, CalibrationType type, out Matrix4x4 Calibration)
        {
            if ((type == CalibrationType.LEFT_EYE) || (type == CalibrationType.RIGHT_EYE))
            {
                Debug.LogError("Wrong calibration type for this method call");
                Calibration = Matrix4x4.zero;
                return false;
            }

            return GetCalibrationMatrixType(FilePath, type, out Calibration);
        }

        /// <summary>
        /// Calibration starts as identity and stays so on every false return. An empty path returns
        /// false at once, and a read failure logs the path and the exception, then returns false.
        /// </summary>
        static bool GetCalibrationMatrixType(String FilePath, CalibrationType type, out Matrix4x4 Calibration)
        {
            string dataAsJson = "";

            Calibration = Matrix4x4.identity;

            // exit
            if (String.Equals(FilePath, ""))
                return false;

            try
            {
                dataAsJson = File.ReadAllText(FilePath);
            }
            catch (Exception excep)
            {
                Debug.LogWarning("Trying to read file: " + FilePath);
                Debug.LogWarning(excep);
                return false;
            }

            try
            {
                // Unity's JsonUtility creates every section, absent from the JSON or not, so a
                // section counts only when its matrix has entries.
                CalibrationFile inputData = JsonUtility.FromJson<CalibrationFile>(dataAsJson);

                if (inputData != null)
                {
                    switch (type)
                    {
                        case CalibrationType.LEFT_EYE:
                            // When matrix is null, the ?. makes the comparison null > 0, which is
                            // false, so that case also falls to the else branch.
                            if (inputData.left != null && inputData.left.matrix?.Count > 0)
                            {
                                // The method returns true even when the list length is not 16; for
                                // example, with 9 entries GetMatrix4x4 logs a warning and the
                                // caller receives identity.
                                Calibration = GetMatrix4x4(inputData.left.matrix);
                                return true;
                            }
                            else
                                Debug.Log("No Left-eye calibration data available or invalid format");
                            break;
                        case CalibrationType.RIGHT_EYE:
                            // send the right-eye calibrtion
                            if (inputData.right != null && inputData.right.matrix?.Count > 0)
                            {
                                Calibration = GetMatrix4x4(inputData.right.matrix);
                                return true;
                            }
                            else
                                Debug.Log("No Right-eye calibration data available or invalid format");
                            break;
                        case CalibrationType.PMD_SENSOR:
                            // send the camera calibration
                            if (inputData.pmd != null && inputData.pmd.matrix?.Count > 0)
                            {
                                Calibration = GetMatrix4x4(inputData.pmd.matrix);
                                return true;
                            }
                            else
                                Debug.Log("No PMD module calibration data available or invalid format");
                            break;
                        case CalibrationType.HOLOLENS_SENSOR:
                            // currently not supported
                            Debug.Log("No HOLOLENS sensor calibration is supported");
                            break;
                        default:
                            break;
                    }
                }
                else
                    Debug.LogError("No calibration or format not supported in: " + FilePath);
            }
            catch (Exception excep)
            {
                // Parse errors are logged here and fall through to the shared false return below.
                Debug.LogException(excep);
            }
            

            return false;
        }

        /** 
         * till unity exposes parsed matrix element directly, we would need to parse this
         * from 'Identity' matrix set
         */
        public static Matrix4x4 GetMatrix4x4(List<float> inList)
        {
            // Identity is both the fallback for a missing or wrong-sized list and the starting
            // value that the loop overwrites.
            Matrix4x4 result = Matrix4x4.identity;

            // incorrect calibration
            if (inList == null || inList.Count != 16)
            {
                Debug.LogWarning("No calibration data available or invalid format. Returning with Identity matrix.");
                return result;
            }

            for (int i = 0; i < inList.Count; ++i)
            {
                // Unity's integer indexer is column-major, so index i sets row i % 4 and column i
                // / 4. For example, entries 12, 13 and 14 land in m03, m13 and m23, the
                // translation column.
                result[i] = inList[i];
            }

            return result;
        }
    }
}
