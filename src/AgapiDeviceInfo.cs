/*
 * Identifies the running device and looks it up in a product profile database read from the native
 * library. The parameterless GetProduct gets a manufacturer and model string, from Android system
 * properties on Android and from Unity's SystemInfo elsewhere. It then passes them to the
 * two-argument overload. That overload parses the profile JSON and returns the first product whose
 * manufacturer and one of whose model strings both match, or null.
 */
using UnityEngine;

namespace Melreren
{
    public static class AgapiDeviceInfo
    {
        public static AgapiProductProfiles.Product GetProduct()
        {
            //get model and manufacturer from Android otherwise take from unity
            string manufacturer = "";
            string model = "";
            if (Application.platform == RuntimePlatform.Android)
            {
                // Each property read must return NoErr. If either read fails, the method returns
                // null before any profile lookup runs.
                if (AgapiNative.GetAndroidProperty("ro.product.manufacturer", ref manufacturer) != (int)AgapiError.NoErr)
                {
                    Debug.LogError("Cannot detect Manufacturer for Android device");
                    return null;
                }

                if (AgapiNative.GetAndroidProperty("ro.product.model", ref model) != (int)AgapiError.NoErr)
                {
                    Debug.LogError("Cannot detect Model for Android device");
                    return null;
                }
            }
            else
            {
                // Off Android there is no failure path: whatever SystemInfo reports is searched as
                // given.
                manufacturer = SystemInfo.deviceModel;
                model = SystemInfo.deviceName;
            }

            return GetProduct(manufacturer, model);
        }

        public static AgapiProductProfiles.Product GetProduct(string manufacturer, string model)
        {

            Debug.LogFormat("Searching for products with manufacturer={0} and model={1} ", manufacturer, model);

            //read in json-file from memory 
            string json = AgapiNative.GetProductProfiles();
            
            AgapiProductProfiles profiles = null;
            try
            {
                // If parsing throws, profiles stays null and control reaches the "no database"
                // branch below.
                profiles = JsonUtility.FromJson<AgapiProductProfiles>(json);
            }
            catch (System.Exception ex)
            {
                Debug.Log("AgapiProductProfiles search failed!");
                Debug.LogException(ex);
            }

            if (profiles != null)
            {
                //try to find the device string from json file with manufacturer and model strings
                Debug.Log("Trying to find manufacturer |" + manufacturer + "| and model |" + model + "|");
                foreach (AgapiProductProfiles.Product product in profiles.products)
                {
                    // Matching uses CompareTo returning zero, not a prefix test. Products are
                    // scanned in list order, so if two products share a manufacturer and both list
                    // the model, the earlier one is returned.
                    if (product.manufacturer.CompareTo(manufacturer) == 0)
                    {
                        foreach (string m in product.model)
                        {
                            if (m.CompareTo(model) == 0)
                            {
                                Debug.Log("Found device: " + product.manufacturer + " with model: " + m);
                                return product;
                            }
                        }
                    }
                }

                Debug.LogWarning("No device found in Agapi device profile database!");
                // Null here means the database parsed but no product matched, unlike the null
                // returned further down.
                return null;
            }
            else
            {
                Debug.Log("No Agapi device profile database found!");
                return null;
            }
        }

    }
}
