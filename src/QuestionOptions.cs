/*
 * Picks the answer pair a question offers: yes/no or update/cancel.
 */
namespace RICBox.Product.R_RAA2S425x
{
    public enum QuestionOptions
    {
        YesNo,
        UpdateCancel
    }
}
