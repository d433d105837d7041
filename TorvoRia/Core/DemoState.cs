/*
 * Builds an AgentState from an embedded JSON resource, never from the network, and marks it
 * unavailable with a message when the resource is missing or deserializes to null.
 */
using System.Text.Json;

namespace TorvoRia.Core;

/// <summary>Carga datos de demostración incrustados. SIN red.</summary>
public static class DemoState
{
    public static AgentState Create()
    {
        using var stream = typeof(DemoState).Assembly
            .GetManifestResourceStream("TorvoRia.Fixtures.estado-ui.json");
        if (stream is null)
            return new AgentState { IsAvailable = false, AvailabilityDetail = "No se encontró la demostración del agente." };
        // Web defaults use camelCase names and match property names case-insensitively.
        var state = JsonSerializer.Deserialize<AgentState>(
            stream, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (state is null)
        {
            state = new AgentState();
            state.IsAvailable = false;
            state.AvailabilityDetail = "La demostración está vacía.";
        }
        return state;
    }
}
