/*
 * Declares a three-valued version enum and three callback delegate types for screen images,
 * take-off progress and verification results.
 */
namespace Zensavio.SDKHelper
{
        using System;
        using System.Drawing;
 
        /// <summary>
        /// Enums
        /// </summary>
        public enum VersionCompatible
        {
                /// <summary>
                /// Values run from 1 to 3, so the enum's default of zero matches no named member.
                /// </summary>
                ftr_version_previous = 1,
                ftr_version_compatible = 2,
                ftr_version_current = 3
        }

			public delegate void UpdateScreenImageHandler(Bitmap Bitmap);
			public delegate void OnTakeOffHandler(MFTR_PROGRESS Progress);
			public delegate void OnVerificationCompleteHandler(bool bSuccess, int nResult, bool bVerificationSuccess);

}
