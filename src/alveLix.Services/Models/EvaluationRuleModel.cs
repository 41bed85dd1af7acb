/*
 * Describes one evaluation rule: type codes, the lot it targets, a formula or variable key, a
 * weight, an item question and an optional collection of key/value item rules. The constructor
 * fills defaults so most string members start non-null. EvaluationTypeCode, Formula and
 * EvaluationItemRules remain null until assigned.
 */
using alveLix.Core.Domain.Biddings;
using System.Collections.Generic;

namespace alveLix.Services.Models
{
    public class EvaluationRuleModel
    {
        #region Fields

        private string evaluationTypeCode;
        private string evaluationItemTypeCode;
        private string lotInternalId;
        private bool isTotalEvaluationFormula = false;
        private string formula;
        private string variableKey;
        private decimal weight = 0;
        private string itemQuestion;

        /// <summary>
        /// Null by default and never created here, so code reading EvaluationItemRules must handle
        /// null before enumerating.
        /// </summary>
        private ICollection<EvaluationItemRuleModel> evaluationItemRules=null;


        #endregion

        #region Constructors

        public EvaluationRuleModel() 
        {
            // Stores the enum member's name as text, so the default item type code is "Bid".
            EvaluationItemTypeCode = EvaluationItemTypeEnum.Bid.ToString();
            // LotInternalId, VariableKey and ItemQuestion start as empty strings rather than null,
            // so string operations on them do not throw before they are set.
            LotInternalId = string.Empty;
            IsTotalEvaluationFormula=false;
            this.VariableKey = "";
            this.Weight = 0;
            this.ItemQuestion = "";
        }

        #endregion

        #region Properties

        public string EvaluationTypeCode
        {
            get { return evaluationTypeCode; }
            set { evaluationTypeCode = value; }
        } 


        public string EvaluationItemTypeCode
        {
            get { return evaluationItemTypeCode; }
            set { evaluationItemTypeCode = value; }
        }
      

        public string LotInternalId
        {
            get { return lotInternalId; }
            set { lotInternalId = value; }
        }
        
        public bool IsTotalEvaluationFormula
        {
            get { return isTotalEvaluationFormula; }
            set { isTotalEvaluationFormula = value; }
        }

        public string Formula
        {
            get { return formula; }
            set { formula = value; }
        }

        public string VariableKey
        {
            get { return variableKey; }
            set { variableKey = value; }
        }

        /// <summary>
        /// A decimal weight with no range check; negative or zero values are stored as given.
        /// </summary>
        public decimal Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public string ItemQuestion
        {
            get { return itemQuestion; }
            set { itemQuestion = value; }
        }

        public ICollection<EvaluationItemRuleModel> EvaluationItemRules
        {
            get { return evaluationItemRules; }
            set { evaluationItemRules = value; }
        }



        #endregion
    }
}
