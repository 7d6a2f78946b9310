/*
 * Runs each queued delegate on the worker thread, skipping null entries.
 */
namespace Mitano.Utilities.BufferedProcessor;

public class ActionBufferedProcessor: BufferedProcessor<Action>
{
    protected override void Process(Action? subject)
    {
        if (subject != null)
            subject();
    }
}
