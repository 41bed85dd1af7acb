/*
 * A plain key/value string pair; both values are null until set.
 */
namespace alveLix.Services.Models
{
    public class EvaluationItemRuleModel
    {

        #region Fields

        private string key;
        private string value;

        #endregion

        #region Properties

        public string Key
        {
            get { return key; }
            set { key = value; }
        } 


        public string Value
        {
            get { return value; }
            // The field shares its name with the setter's implicit value parameter, so this.value
            // is needed to reach the field.
            set { this.value = value; }
        }
        #endregion
    }
}
