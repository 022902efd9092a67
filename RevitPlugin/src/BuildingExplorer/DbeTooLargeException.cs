/*
 * Plain exception that carries only a message.
 */
using System;
namespace RevitPlugin.BuildingExplorer
{
	public class DbeTooLargeException : Exception
	{
		public DbeTooLargeException(string msg) : base(msg) { }
	}
}
