/*
 * Asks the user for a plain-language instruction and passes it to a new AI chat session that runs
 * in the background.
 */
using syrarix.AI;
using syrarix.Data;
using syrarix.SceneGeneration;
using syrarix.UI.Core.Services;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using RhinoWindows.Forms.Controls;
using UnitSystem = Rhino.UnitSystem;

namespace syrarix
{
  public class SyrarixAICommand : Command
  {
    public override string EnglishName => "syrarixAICommand";
    /// <summary>
    /// Static, so the last prompt is offered as the default the next time the command runs.
    /// </summary>
    private static string _lastPrompt = "Make it 2 hours later";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var rc = Rhino.Input.RhinoGet.GetString("Tell syrarix what to do", true, ref _lastPrompt);
      if (rc == Result.Cancel) return rc;

      if (string.IsNullOrWhiteSpace(_lastPrompt)) return Result.Cancel;

      // The command returns Success at once. The chat session is disposed when its reply finishes,
      // and the string labels the task for the helper.
      AsyncTaskHelper.FireAndForget(async () =>
      {
        using var chatSession = SyrarixAIService.Instance.CreateChatSession();
        await chatSession.ChatAsync(_lastPrompt);
      }, "SyrarixAICommand.ChatAsync");

      return Result.Success;
    }
  }
}
