/*
 * Decides whether a trigger event may start, depending on the connection state the gate was
 * created with. The constructor copies, for each configured event value, the state in the column
 * picked by connectionState; event values not in configs stay Disabled. TryBegin then allows
 * Enabled events every time and Once events a single time, after which they are marked Running.
 */
using Galdezo.Agent.Shared;
using Galdezo.Logger;

internal class TriggerGate
{
    private readonly object syncRoot = new();
    private readonly GateState[] states = new GateState[32];

    internal TriggerGate(ConnectionState connectionState)
    {
        foreach(KeyValuePair<int, GateConfig> kvp in configs)
        {
            // connectionState must cast to 0, 1 or 2, the GateConfig columns; with column 2, for
            // example, only event 0 gets Once and every other slot stays Disabled.
            states[kvp.Key] = kvp.Value.states[(int) connectionState];
        }
    }

    internal bool TryBegin(TriggerEvent triggerEvent)
    {
        if((int) triggerEvent > states.Length)
        {
            return false;
        }

        GateState state;
        // Reading a state and switching Once to Running happen under one lock, so of two
        // concurrent callers only one gets true.
        lock(syncRoot)
        {
            state = states[(int) triggerEvent];
            if(state == GateState.Once)
            {
                states[(int) triggerEvent] = GateState.Running;
            }
        }

        if(state == GateState.Disabled)
        {
            return false;
        }

        // Nothing in this class sets Running back, so a Once event passes at most once per gate.
        if(state == GateState.Running)
        {
            LogManager.Write(LogLevel.Warning, $"Trigger event {triggerEvent} is already running.");
            return false;
        }

        return true;
    }

    // Per trigger event value the gate state for each connection state.
    private static readonly Dictionary<int, GateConfig> configs = new()
    {
        [0] = new GateConfig(GateState.Enabled, GateState.Disabled, GateState.Once),
        [1] = new GateConfig(GateState.Enabled, GateState.Disabled, GateState.Disabled),
        [2] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
        [4] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
        [5] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
        [6] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
        [7] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
        [8] = new GateConfig(GateState.Once, GateState.Disabled, GateState.Disabled),
        [9] = new GateConfig(GateState.Enabled, GateState.Disabled, GateState.Disabled),
        [10] = new GateConfig(GateState.Enabled, GateState.Once, GateState.Disabled),
        [11] = new GateConfig(GateState.Enabled, GateState.Once, GateState.Disabled),
        [12] = new GateConfig(GateState.Enabled, GateState.Enabled, GateState.Disabled),
    };

    /// <summary>
    /// Holds one state per connection state column; arguments left out default to Disabled.
    /// </summary>
    private sealed class GateConfig
    {
        internal GateState[] states = new GateState[3];

        internal GateConfig(GateState first = GateState.Disabled, GateState second = GateState.Disabled, GateState third = GateState.Disabled)
        {
            states[0] = first;
            states[1] = second;
            states[2] = third;
        }
    }

    private enum GateState
    {
        /// <summary>
        /// Zero, so array slots never assigned read as Disabled.
        /// </summary>
        Disabled = 0,
        Once = 1,
        Enabled = 2,
        Running = 3,
    }
}
