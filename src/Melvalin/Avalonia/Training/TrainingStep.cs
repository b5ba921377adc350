/*
 * Immutable pair of a text key and an optional id of the control that the step points at.
 */
namespace Melvalin.Avalonia.Training
{
    public sealed class TrainingStep
    {
        public TrainingStep(string textKey, string? targetButtonId = null)
        {
            TextKey = textKey;
            TargetButtonId = targetButtonId;
        }

        public string TextKey { get; }
        public string? TargetButtonId { get; }
    }
}
