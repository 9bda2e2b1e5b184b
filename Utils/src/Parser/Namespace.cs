/*
 * Lists three ontology namespaces: biological process, molecular function and cellular component.
 */
namespace Utils.Parser
{
	public enum Namespace
	{
		BiologicalProcess,
		MolecularFunction,
		CellularComponent
	}
}
