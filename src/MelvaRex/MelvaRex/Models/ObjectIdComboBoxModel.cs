/*
 * A combo box entry keyed by an ObjectId; create it empty and set properties, or pass both values.
 */
using MongoDB.Bson;

namespace MelvaRex.Models;

public class ObjectIdComboBoxModel : BaseComboBoxModel
{
    public ObjectIdComboBoxModel()
    {
    }

    public ObjectIdComboBoxModel(ObjectId id, string text)
    {
        Id = id;
        Text = text;
    }

    public ObjectId Id { get; set; }
}
