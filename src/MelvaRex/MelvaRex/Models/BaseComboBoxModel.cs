/*
 * Abstract base with an overridable Text property for combo box entries.
 */
namespace MelvaRex.Models;

public abstract class BaseComboBoxModel
{
    public virtual string Text { get; set; }
}
