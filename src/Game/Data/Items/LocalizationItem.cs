/*
 * Describes one supported language: its display name, the system language it matches and four link
 * URLs. Each URL getter returns the value from the row when set, otherwise the value of a
 * ConstantItem with a fixed uid, and an empty string when neither exists.
 */
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class LocalizationItem : GameItem
    {
        public LocalizationItem (Row row, Catalog catalog) : base(row, catalog)
        {
            // The four URL assignments go through private setters that store the raw row values,
            // so empty columns leave the fallback to the getters.
            this.LanguageName = row.TryGetString("languageName");
            this.SystemLanguage = row.TryGetString("systemLanguage");
            this.PrivacyUrl = row.TryGetString("privacyUrl");
            this.TermsOfServiceUrl = row.TryGetString("termsOfServiceUrl");
            this.VisitCyteraUrl = row.TryGetString("visitCyteraUrl");
            this.CustomerSupportUrl = row.TryGetString("customerSupportUrl");
        }

        public string LanguageName { get; private set; }

        public string SystemLanguage { get; private set; }

        private string privacyUrl;

        /// <summary>
        /// An empty row value is replaced on each read by the PRIVACY_URL constant; the other three
        /// URL properties follow the same pattern with their own constant uids.
        /// </summary>
        public string PrivacyUrl
        {
            get
            {
                if (string.IsNullOrEmpty(privacyUrl))
                {
                    return GetUrlFromConstant("PRIVACY_URL");
                }
                else
                {
                    return privacyUrl;
                }
            }
            private set
            {
                privacyUrl = value;
            }
        }

        private string tosUrl;

        public string TermsOfServiceUrl
        {
            get
            {
                if (string.IsNullOrEmpty(tosUrl))
                {
                    return GetUrlFromConstant("TERMS_OF_SERVICE_URL");
                }
                else
                {
                    return tosUrl;
                }
            }
            private set
            {
                tosUrl = value;
            }
        }

        private string visitCyteraUrl;

        public string VisitCyteraUrl
        {
            get
            {
                if (string.IsNullOrEmpty(visitCyteraUrl))
                {
                    return GetUrlFromConstant("VISIT_CYTERA_URL");
                }
                else
                {
                    return visitCyteraUrl;
                }
            }
            private set
            {
                visitCyteraUrl = value;
            }
        }

        private string customerSupportUrl;

        public string CustomerSupportUrl
        {
            get
            {
                if (string.IsNullOrEmpty(customerSupportUrl))
                {
                    return GetUrlFromConstant("CUSTOMER_SUPPORT_URL");
                }
                else
                {
                    return customerSupportUrl;
                }
            }
            private set
            {
                customerSupportUrl = value;
            }
        }

        /// <summary>
        /// Looks up a ConstantItem by uid and returns its Value; missing GameData or an unknown uid
        /// gives an empty string.
        /// </summary>
        private string GetUrlFromConstant(string uid)
        {
            GameData gameData = Service.Get<GameData>();
            ConstantItem constantUrl;
            if (gameData != null && gameData.TryGetItem(uid, out constantUrl))
            {
                return constantUrl.Value;
            }
            return string.Empty;
        }
    }
}
