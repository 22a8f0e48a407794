/*
 * Polymorphic reply base. JsonSubtypes reads Name to pick the subtype, and CheckHealth is its one
 * registered subtype.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using Winify.IoT.Actions.Replies;

namespace Winify.IoT.Actions
{
  [JsonConverter(typeof(JsonSubtypes), "Name")]
  [JsonSubtypes.KnownSubType(typeof(CheckHealth), nameof(CheckHealth))]
  public abstract class Reply
  {
    public abstract string Name { get; }
  }
}
