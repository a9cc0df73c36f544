namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A plain widget that only takes up space.
	/// </summary>
	public sealed class EmptyWidgetType : IQuickWidgetType<Widget>
	{
		public static readonly EmptyWidgetType Instance = new EmptyWidgetType();

		private EmptyWidgetType()
		{
		}

		public Widget Create()
		{
			return new Widget();
		}
	}
}
