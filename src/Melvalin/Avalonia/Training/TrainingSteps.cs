/*
 * Builds the ordered list of training steps by pairing each text key with the control id at the
 * same index of a parallel array.
 */
using System.Collections.Generic;

namespace Melvalin.Avalonia.Training
{
    internal static class TrainingSteps
    {
        /// <summary>
        /// Array order is display order, and the keys are not in numeric sequence: 13 and 14 sit
        /// between 7 and 8. Both arrays must keep the same length, because GetSteps indexes
        /// TargetButtonIds by position in StepKeys.
        /// </summary>
        private static readonly string[] StepKeys =
        [
            "training_step_0",
            "training_step_1",
            "training_step_2",
            "training_step_3",
            "training_step_4",
            "training_step_5",
            "training_step_6",
            "training_step_7",
            "training_step_13",
            "training_step_14",
            "training_step_8",
            "training_step_9",
            "training_step_10"
        ];

        private static readonly string[] TargetButtonIds =
        [
            "AnswerModeHeaderButton",
            "ToggleAudioSourceButton",
            "ShotContainerHost",
            "TemplateComboBox",
            "MaximizeButton",
            "ClearContextBtn",
            "ClearChatBtn",
            "ScrollToBottomBtn",
            "AnswerClarificationsPanel",
            "AiResponseModeButton",
            "QuestionInputTextBox",
            "SettingsButton",
            "ToggleStartButton"
        ];

        public static IReadOnlyList<TrainingStep> GetSteps()
        {
            // A fresh list is built on each call. Every step here gets a target id, so none of
            // them uses the optional null.
            var steps = new List<TrainingStep>(StepKeys.Length);
            for (var i = 0; i < StepKeys.Length; i++)
                steps.Add(new TrainingStep(StepKeys[i], TargetButtonIds[i]));
            return steps;
        }
    }
}
