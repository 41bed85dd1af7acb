/*
 * Wraps a single minimum-bid value kept as a string, null until set; the setter needs this.value
 * to reach the field.
 */
namespace alveLix.Services.Models
{
    public class MinBidModel
    {
        #region Fields

        private string value;
        #endregion

        #region Properties

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }



        #endregion
    }
}
