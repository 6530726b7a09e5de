namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Rozsireni pro ErrorEvent
	/// </summary>

	public delegate void ErrorEventHandler(object sender, ErrorEventArgs args);
}
