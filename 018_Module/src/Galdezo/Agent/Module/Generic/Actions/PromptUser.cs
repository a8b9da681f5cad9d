/*
 * Shows a dialog to the user, optionally with text inputs, then turns the clicked button into a
 * variable, input values into variables, and a resume action. It runs only in the user context,
 * and the title and message go through variable parsing first. Each text control's id is its
 * input's index in Data.Inputs, so values returned by the dialog map back to that input's output
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Galdezo.Agent.Shared;
using static Galdezo.Agent.Shared.DialogPrompt;

namespace Galdezo.Agent.Module.Generic.Actions;

public sealed class PromptUser : ActionHandler<PromptUser.Data>
{
    public override IEnumerable<ActionContextHandler> Create(ActionExecuteContext context) {
        yield return new ActionContextHandler(ActionContext.User, ctx => {
            Data d = ctx.Data;
            // A blank or whitespace title falls back to the agent's default context name.
            string title = !string.IsNullOrWhiteSpace(d.Title) ? d.Title : ctx.Resource.Agent.DefaultContextName;
            List<Control> controls = [];
            if (d.Inputs != null)
                for (int i = 0; i < d.Inputs.Length; i++) {
                    InputData? c = d.Inputs[i];
                    // Null inputs and non-text types are skipped, but ids keep the original index,
                    // so inputs [text, null, text] give controls with ids 0 and 2.
                    if (c != null && c.Type == ControlType.Text)
                        controls.Add(new ControlText {
                            Id = i.ToString(),
                            Title = c.Title,
                            Required = c.Required,
                            Default = c.Default?.ToString(),
                            Placeholder = c.Placeholder
                        });
                }

            DialogPrompt.Data prompt = new() {
                title = ctx.Variables.Parse(ctx, title, true),
                message = ctx.Variables.Parse(ctx, d.Message, true),
                buttons = d.Buttons,
                icon = d.Icon,
                parent = ctx.Environment?.Process?.WindowHandle,
                controls = [..controls]
            };

            // An OK-only prompt that need not wait is shown on a background task, with any error
            // swallowed; no variables are set and no resume action is raised.
            if (!d.WaitForInput && d.Buttons == PromptButtons.OK) {
                if (Shared.Agent.Context == ActionContext.User)
                    Task.Run(() => {
                        try {
                            DialogPrompt.Show(prompt);
                        }
                        catch {
                            // ignored
                        }
                    });
                return;
            }

            Dictionary<string, object>? inputs = null;
            // Outside the user context no dialog appears and the result counts as Cancel.
            DialogResult action = Shared.Agent.Context == ActionContext.User ? DialogPrompt.Show(prompt, out inputs) : DialogResult.Cancel;
            // Yes and OK map to 0, No and Cancel map to 1, and None counts as 1 unless only OK was
            // offered; any other result gives -1.
            int button = action switch {
                DialogResult.OK or DialogResult.Yes => 0,
                DialogResult.Cancel or DialogResult.No => 1,
                DialogResult.None => d.Buttons != PromptButtons.OK ? 1 : 0,
                _ => -1
            };

            if (!string.IsNullOrEmpty(d.ButtonVariable?.Name))
                ctx.Variables.Set(ctx, d.ButtonVariable!, button.ToString());
            // Input values are stored only when the first button was chosen, and each returned key
            // is parsed back into an index into Inputs.
            if (button == 0 && d.Inputs != null && inputs != null)
                foreach (KeyValuePair<string, object?> input in inputs)
                    if (int.TryParse(input.Key, out int i) && i >= 0 && i <= d.Inputs.Length &&
                        !string.IsNullOrEmpty(d.Inputs[i].OutputVariable?.Name))
                        ctx.Variables.Set(ctx, d.Inputs[i].OutputVariable!, input.Value?.ToString());
            if (button >= 0) {
                // With the default Actions, button 0 continues and button 1 skips the package; if
                // Actions is null or too short, button 0 continues and button 1 uses the enum's
                // default value.
                ResumeAction resume = d.Actions != null && d.Actions.Length > button ? d.Actions[button] :
                    button == 1 ? default(ResumeAction) : ResumeAction.Continue;
                // Any action other than Continue is raised as an AgentException; a result of -1
                // skips this step entirely.
                if (resume != ResumeAction.Continue)
                    throw new AgentException(ctx.Resource.Agent.CancelOptionMessage) { ResumeAction = resume };
            }
        });
    }

    public sealed class InputData {
        public ControlType Type { get; init; }
        public string? Title { get; init; }
        public object? Default { get; init; }
        public string? Placeholder { get; init; }
        public bool Required { get; init; } = true;
        public VariableOutput? OutputVariable { get; init; }
    }

    public sealed class Data : ContextData
    {
        public PromptIcon Icon { get; init; }
        public PromptButtons Buttons { get; init; }
        public string? Message { get; init; }
        public string? Title { get; init; }
        
        public ResumeAction[]? Actions { get; init; } = [ ResumeAction.Continue, ResumeAction.SkipPackage ];
        public bool WaitForInput { get; init; } = true;
        public InputData[]? Inputs { get; init; }

        public VariableOutput? ButtonVariable { get; init; }
    }
}
