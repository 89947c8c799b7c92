/*
 * Writes a collection of RememberedQuestion items and reads one back as an ObservableCollection.
 */
using System.Collections.ObjectModel;

namespace RICBox.Product.R_RAA2S425x
{
    public interface ISettingsSerializer
    {
        void Serialize(ObservableCollection<RememberedQuestion> settings);
        ObservableCollection<RememberedQuestion> Deserialize();
    }
}
