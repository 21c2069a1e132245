internal struct AgapiUnityBuild
{
    public static string Version = "2.6.1-21cf70c";
}

namespace Melreren
{
    /** Enum for event filtering
     *  By setting these bits, allows certain event types to be forwarded.
     */
    public enum EventType : int
    {
        /// <summary>
        /// Values are sequential, not distinct bits, so POSE (3) equals PATH | TRANSITION and
        /// cannot be combined as a bit mask.
        /// </summary>
        PATH = 1,       /**< Swipe events. */
        TRANSITION = 2, /**< Transition events like button presses. */
        POSE = 3,       /**< Hand gesture events from Hand Pose API. */
    }

    /** Enum for narrowing event filters on the transition events
    /** Indicates the hand used to perform a gesture */
    [System.Flags]
    public enum Orientation : int
    {
        /// <summary>
        /// LEFT and RIGHT reuse the horizontal swipe bits (1 &lt;&lt; 16 and 1 &lt;&lt; 17), so
        /// hand values can be tested against ItemOrientation masks; BOTH equals
        /// ItemOrientation.HORIZONTAL.
        /// </summary>
        LEFT = (int)ItemOrientation.HORIZONTAL_LEFT,  /**< Use left hand */
        RIGHT = (int)ItemOrientation.HORIZONTAL_RIGHT,  /**< Use right hand */
        BOTH = (int)ItemOrientation.HORIZONTAL_LEFT | (int)ItemOrientation.HORIZONTAL_RIGHT,  /**< Use both hands */
    }

    /** Enum for narrowing event filters on the pose events
    /** Indicates the pose used */
    public enum Pose : int
    {
        /// <summary>
        /// Values are not contiguous; they must match the numbers the service sends, so do not
        /// renumber.
        /// </summary>
        P001 = 7,     /**< Pointing with index finger*/
        P002 = 8,     /**< Pinching index finger against the thumb*/
        P008 = 10,    /**< Five fingers outstretched*/
        P016 = 11,    /**< Thumbs up*/
        P032 = 12,    /**< Thumbs down*/
        P101 = 13,    /**< Fist*/
        P102 = 14,    /**< Flat palm up*/
        P201 = 21,    /**< Flat palm down*/
        P501 = 33,    /**< Open palm with thumb touching the index finger*/
        M001 = 37,    /**< Thumb swipe motion start*/
        X001 = 38,    /**< Thumb swipe motion up*/
        P141 = 40,    /**< Pistol*/
        P229 = 41,    /**< Point cloud*/
        X000 = 42,    /**< Other*/
        P511 = 45,    /**< One fingers outstretched*/
        X002 = 46,    /**< Task cancel*/
    }

    /** Enum for narrowing event filters on the transition events
    /** Indicates from what direction a gesture was started */
    [System.Flags]
    public enum ItemOrientation : int
    {
        /// <summary>
        /// Flags start at bit 16, leaving the low 16 bits free; each direction owns one bit so
        /// masks can be combined.
        /// </summary>
        HORIZONTAL_LEFT = 1 << 16,   /**< Horizontal swipe from the right */
        HORIZONTAL_RIGHT = 1 << 17,  /**< Horizontal swipe from the left */
        VERTICAL_LEFT = 1 << 18,     /**< Vertical swipe from the top */
        VERTICAL_RIGHT = 1 << 19,    /**< Vertical swipe from the bottom */
        OBLIQUE_LEFT = 1 << 20,      /**< Push towards the HMD */
        OBLIQUE_RIGHT = 1 << 21,     /**< Pull from the HMD */
        /// <summary>
        /// Composite masks: HORIZONTAL is 0x30000, VERTICAL 0xC0000, OBLIQUE 0x300000.
        /// </summary>
        HORIZONTAL = (int)HORIZONTAL_LEFT | (int)HORIZONTAL_RIGHT,   /**< Horizontal swipes */
        VERTICAL = (int)VERTICAL_LEFT | (int)VERTICAL_RIGHT,         /**< Vertical swipes */
        OBLIQUE = (int)OBLIQUE_LEFT | (int)OBLIQUE_RIGHT,            /**< Depth swipes */
        /// <summary>
        /// LEFT collects every *_LEFT bit (0x150000) and RIGHT every *_RIGHT bit (0x2A0000); ALL is
        /// their union, 0x3F0000.
        /// </summary>
        LEFT = (int)HORIZONTAL_LEFT | (int)VERTICAL_LEFT | (int)OBLIQUE_LEFT,    /**< From left */
        RIGHT = (int)HORIZONTAL_RIGHT | (int)VERTICAL_RIGHT | (int)OBLIQUE_RIGHT, /**< From right */
        ALL = (int)LEFT | (int)RIGHT,    /**< Any direction */
    }

    /** Enum for narrowing event filters on the pose events
    /** Indicates what hand pose a pose event was based on */
    public enum ParentPose : int
    {
        /// <summary>
        /// These values coincide with Pose.P002 (8) and Pose.X001 (38).
        /// </summary>
        PALM = 8,
        PANEL = 38,
        NONE = 0,            /**< None*/
    }

    /** Enum identifying event types provided by the service, values should match
        those produced by the service.
        */
    public enum Path : int
    {
        HORIZONTAL = 1, /**< Event from horizontal plane touching. */
        VERTICAL = 2,   /**< Event from vertical plane touching. */
        DEPTH = 3,      /**< Event from depth camera. */
    }

    /** Enum for transformations performed to the out-put image */
    public enum ImgTransform : int
    {
        /// <summary>
        /// Distinct bits, so transforms can be combined; VERTICAL_FLIP | HORIZONTAL_FLIP is 3.
        /// </summary>
        VERTICAL_FLIP = 1,      /**< The out-put image rows were flipped upside down */
        HORIZONTAL_FLIP = 2,    /**< The out-put image columns were flipped sideways */
        TRANSPOSE = 4,          /**< The out-put image has transposed, i.e. resulting image has been 90 degrees rotated */
    }

    /** Enum for instructing what format the returned color frame should be in */
    public enum ColorFormat : int
    {
        GRAY = 0,               /**< 8bits Luminance */
        /// <summary>
        /// NV21 is an alias with the same value, so both names compare equal and ToString yields
        /// only one of them.
        /// </summary>
        YUV420sp = 1, NV21 = 1,/**< Android NV21 format (YUV420sp from Depth sensor) */
        RGB24 = 2,              /**< RGB with 8bits per channel format */
        RGBA32 = 3,             /**< RGBA with 8bits per channel format */
        DEPTH_BT2K = 4,         /**< Picoflexx native bt2k depth format */
        DEPTH_HOLO16 = 5,       /**< Hololens 16bit depth format */
        DEPTH_PICO16 = 6,       /**< Picoflexx 16bit depth format */
        DEPTH_PMDRAW = 7,       /**< PMD Cam raw depth format, encoded with 3 frequencies, decode through PMDCamera API */
    }

    /** Status codes returned by the native library */
    public enum AgapiError : int
    {
        NoErr = 0,              /**< Success */
    }
}
