/*
 * Tags a class, but not its subclasses, with a required workflow data form name.
 */
namespace BelraNo.Bpm.Attributes;

[System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
public class WorkFlowDataFormAttribute : System.Attribute
{
   public required string Name { get; set; }
}
