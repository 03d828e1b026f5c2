/*
 * Tags a class, but not its subclasses, as a workflow operator with a required description.
 */
namespace BelraNo.Bpm.Attributes;

[System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
public class WorkFlowOperatorAttribute : System.Attribute
{
   public required string Desc { get; set; }

   /// <summary>
   /// Stays null unless the attribute usage sets it.
   /// </summary>
   public string? Key { get; set; }

   /// <summary>
   /// Holds "None" unless the attribute usage sets another value.
   /// </summary>
   public string Type { get; set; } = "None";
}
