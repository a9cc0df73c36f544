namespace Halfling.Gui.Quick.WidgetTypes
{
	/// <summary>
	/// A drop-down list of choices.
	/// </summary>
	public sealed class DropListType : IQuickWidgetType<DropList>
	{
		public static readonly DropListType Instance = new DropListType();

		private DropListType()
		{
		}

		public DropList Create()
		{
			return new DropList();
		}
	}
}
