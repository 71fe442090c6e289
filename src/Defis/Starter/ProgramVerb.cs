/*
 * The name of a shell verb and the command that ProgramAssociationInfo.AddVerb writes for it.
 */
namespace Defis.Starter
{
	class ProgramVerb
	{
		public ProgramVerb(string name, string command)
		{
			Name = name;
			Command = command;
		}

		public string Name { get; }

		public string Command { get; }
	}
}
