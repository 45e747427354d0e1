/*
 * Exposes each embedded text document and database file as a static Stream property that calls
 * ResourceLoader.GetObject on every read. No stream is cached: each get opens a new one, which the
 * caller owns and must dispose. Null comes back when no manifest resource name ends with the given
 * file name. The lookup is a case-insensitive suffix match that takes the first hit, so each file
 * name must differ from the tail of every other embedded name.
 */
using System.IO;

namespace MobileTechnician
{
    /// <summary>
    /// Holds no instance state; every member is a static property.
    /// </summary>
    public class Resources
    {

        #region License Agreement
        /// <summary>
        /// One license text per language, with the language code as the file name suffix and
        /// zh-Hans and zh-Hant as separate entries. A property's file name and the embedded file
        /// must be renamed together, since a mismatch only shows up as null when the property is
        /// read.
        /// </summary>
        public static Stream LicenseAgreementDe { get { return ResourceLoader.GetObject("LicenseAgreement_de.txt"); } }
        public static Stream LicenseAgreementEl { get { return ResourceLoader.GetObject("LicenseAgreement_el.txt"); } }
        public static Stream LicenseAgreementEn { get { return ResourceLoader.GetObject("LicenseAgreement_en.txt"); } }
        public static Stream LicenseAgreementEs { get { return ResourceLoader.GetObject("LicenseAgreement_es.txt"); } }
        public static Stream LicenseAgreementFr { get { return ResourceLoader.GetObject("LicenseAgreement_fr.txt"); } }
        public static Stream LicenseAgreementIt { get { return ResourceLoader.GetObject("LicenseAgreement_it.txt"); } }
        public static Stream LicenseAgreementPl { get { return ResourceLoader.GetObject("LicenseAgreement_pl.txt"); } }
        public static Stream LicenseAgreementPt { get { return ResourceLoader.GetObject("LicenseAgreement_pt.txt"); } }
        public static Stream LicenseAgreementRu { get { return ResourceLoader.GetObject("LicenseAgreement_ru.txt"); } }
        public static Stream LicenseAgreementTr { get { return ResourceLoader.GetObject("LicenseAgreement_tr.txt"); } }
        public static Stream LicenseAgreementZhHans { get { return ResourceLoader.GetObject("LicenseAgreement_zh-Hans.txt"); } }
        public static Stream LicenseAgreementZhHant { get { return ResourceLoader.GetObject("LicenseAgreement_zh-Hant.txt"); } }
        /// <summary>
        /// The CCPA variants cover the same languages but add a _CCPA part. Because matching is by
        /// suffix, "LicenseAgreement_en.txt" does not match "LicenseAgreement_CCPA_en.txt", and the
        /// two stay separate.
        /// </summary>
        public static Stream LicenseAgreementCcpaDe { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_de.txt"); } }
        public static Stream LicenseAgreementCcpaEl { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_el.txt"); } }
        public static Stream LicenseAgreementCcpaEn { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_en.txt"); } }
        public static Stream LicenseAgreementCcpaEs { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_es.txt"); } }
        public static Stream LicenseAgreementCcpaFr { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_fr.txt"); } }
        public static Stream LicenseAgreementCcpaIt { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_it.txt"); } }
        public static Stream LicenseAgreementCcpaPl { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_pl.txt"); } }
        public static Stream LicenseAgreementCcpaPt { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_pt.txt"); } }
        public static Stream LicenseAgreementCcpaRu { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_ru.txt"); } }
        public static Stream LicenseAgreementCcpaTr { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_tr.txt"); } }
        public static Stream LicenseAgreementCcpaZhHans { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_zh-Hans.txt"); } }
        public static Stream LicenseAgreementCcpaZhHant { get { return ResourceLoader.GetObject("LicenseAgreement_CCPA_zh-Hant.txt"); } }
        #endregion

        #region Privacy Policy
        /// <summary>
        /// Privacy policy texts follow the same language set and naming pattern as the license
        /// texts above.
        /// </summary>
        public static Stream PrivacyPolicyDe { get { return ResourceLoader.GetObject("PrivacyPolicy_de.txt"); } }
        public static Stream PrivacyPolicyEl { get { return ResourceLoader.GetObject("PrivacyPolicy_el.txt"); } }
        public static Stream PrivacyPolicyEn { get { return ResourceLoader.GetObject("PrivacyPolicy_en.txt"); } }
        public static Stream PrivacyPolicyEs { get { return ResourceLoader.GetObject("PrivacyPolicy_es.txt"); } }
        public static Stream PrivacyPolicyFr { get { return ResourceLoader.GetObject("PrivacyPolicy_fr.txt"); } }
        public static Stream PrivacyPolicyIt { get { return ResourceLoader.GetObject("PrivacyPolicy_it.txt"); } }
        public static Stream PrivacyPolicyPl { get { return ResourceLoader.GetObject("PrivacyPolicy_pl.txt"); } }
        public static Stream PrivacyPolicyPt { get { return ResourceLoader.GetObject("PrivacyPolicy_pt.txt"); } }
        public static Stream PrivacyPolicyRu { get { return ResourceLoader.GetObject("PrivacyPolicy_ru.txt"); } }
        public static Stream PrivacyPolicyTr { get { return ResourceLoader.GetObject("PrivacyPolicy_tr.txt"); } }
        public static Stream PrivacyPolicyZhHans { get { return ResourceLoader.GetObject("PrivacyPolicy_zh-Hans.txt"); } }
        public static Stream PrivacyPolicyZhHant { get { return ResourceLoader.GetObject("PrivacyPolicy_zh-Hant.txt"); } }
        /// <summary>
        /// CCPA privacy policies use the same suffix pattern as the CCPA license texts, so each
        /// plain policy name stays distinct from its CCPA counterpart.
        /// </summary>
        public static Stream PrivacyPolicyCcpaDe { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_de.txt"); } }
        public static Stream PrivacyPolicyCcpaEl { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_el.txt"); } }
        public static Stream PrivacyPolicyCcpaEn { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_en.txt"); } }
        public static Stream PrivacyPolicyCcpaEs { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_es.txt"); } }
        public static Stream PrivacyPolicyCcpaFr { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_fr.txt"); } }
        public static Stream PrivacyPolicyCcpaIt { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_it.txt"); } }
        public static Stream PrivacyPolicyCcpaPl { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_pl.txt"); } }
        public static Stream PrivacyPolicyCcpaPt { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_pt.txt"); } }
        public static Stream PrivacyPolicyCcpaRu { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_ru.txt"); } }
        public static Stream PrivacyPolicyCcpaTr { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_tr.txt"); } }
        public static Stream PrivacyPolicyCcpaZhHans { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_zh-Hans.txt"); } }
        public static Stream PrivacyPolicyCcpaZhHant { get { return ResourceLoader.GetObject("PrivacyPolicy_CCPA_zh-Hant.txt"); } }
        #endregion

        #region DB
        /// <summary>
        /// Database files embedded in the assembly; reading the property only opens a stream over
        /// the embedded bytes, and writing them anywhere is left to the caller.
        /// </summary>
        public static Stream MtDb { get { return ResourceLoader.GetObject("iTech.db3"); } }
        /// <summary>
        /// A separate embedded database, looked up by its own file name in the same way as MtDb.
        /// </summary>
        public static Stream MtDbRegion { get { return ResourceLoader.GetObject("iTechRegion.db3"); } }
        #endregion

    }
}
