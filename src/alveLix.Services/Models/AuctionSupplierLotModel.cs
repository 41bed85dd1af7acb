/*
 * Pairs a lot id with a supplier id, both free strings; they stay null until set, and the
 * accessors store whatever they are given.
 */
namespace alveLix.Services.Models
{
    public class AuctionSupplierLotModel
    {
        #region Fields

        private string lotId;
        private string supplierId;

        #endregion

        #region Properties

        public string LotId
        {
            get { return lotId; }
            set { lotId = value; }
        }


        public string SupplierId
        {
            get { return supplierId; }
            set { supplierId = value; }
        }


        #endregion
    }
}
