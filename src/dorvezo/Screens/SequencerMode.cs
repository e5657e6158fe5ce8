/*
 * Enumerates the sequencer modes: playback, the loop, automation and trigger-effect editors, and
 * the mixer.
 */
namespace dorvezo.Screens
{
    public enum SequencerMode
    {
        PlayBack,
        LoopEditor,
        AutomationEditor,
        TriggerFxEditor,
        Mixer
    }
}
