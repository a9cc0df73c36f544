/*
 * Builds a grid of hollow rectangular cells centred on the origin. Generate draws a column count
 * and a row count, then one width per column and one height per row, or a single shared width and
 * height when UniformCellSize is set. It walks the grid column by column and yields one
 * hollow-rectangle command per cell. Widths belong to columns and heights to rows, so the grid
 * stays aligned even when sizes vary.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Random;
using System.Collections.Generic;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Developer.Editing;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages
{
	class GridStage : GeneratorStage
	{
		[EditableAttribute]
		[RangedAttribute(1, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MinColumns = 1;
		
		[EditableAttribute]
		[RangedAttribute(1, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MaxColumns = 2;
		
		[EditableAttribute]
		[RangedAttribute(1, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MinRows = 1;
		
		[EditableAttribute]
		[RangedAttribute(1, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MaxRows = 4;
		
		[EditableAttribute]
		[RangedAttribute(0, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MinWidth = 2;
		
		[EditableAttribute]
		[RangedAttribute(0, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MaxWidth = 6;
		
		[EditableAttribute]
		[RangedAttribute(0, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MinHeight = 4;
		
		[EditableAttribute]
		[RangedAttribute(0, 10, HasSlider = true, SliderInterval = 1)]
		[Serialize(Optional = true)]
		public int MaxHeight = 8;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public PartRules Part;
		
		[Serialize(Optional = true)]
		[EditableAttribute]
		public bool UniformCellSize;

		public GridStage()
		{
			// Defaults to the first part rule in the generator's ship rules.
			Part = Generator.ShipRules.Parts[0];
		}
		
		[GenericConstructor]
		protected GridStage(GenericSerialReader reader)
		: base(reader)
		{
			// Applies the same default when Part is still null after the base constructor has run.
			if (Part == null)
			{
				Part = Generator.ShipRules.Parts[0];
			}
		}

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			int numSectionColumns = rand.SafeRange(MinColumns, MaxColumns);
			int numSectionRows = rand.SafeRange(MinRows, MaxRows);
			List<int> colWidths = new List<int>(numSectionColumns);
			List<int> rowHeights = new List<int>(numSectionRows);
			
			if (UniformCellSize)
			{
				int colWidth = rand.SafeRange(MinWidth, MaxWidth);
				int rowHeight = rand.SafeRange(MinHeight, MaxHeight);
				for (int i = 0; i < numSectionColumns; i++)
				{
					colWidths.Add(colWidth);
				}
				for (int i = 0; i < numSectionRows; i++)
				{
					rowHeights.Add(rowHeight);
				}
			}
			else
			{
				for (int i = 0; i < numSectionColumns; i++)
				{
					colWidths.Add(rand.SafeRange(MinWidth, MaxWidth));
				}
				for (int i = 0; i < numSectionRows; i++)
				{
					rowHeights.Add(rand.SafeRange(MinHeight, MaxHeight));
				}
			}
			
			// The span is the cell sizes plus one cell for each gap and for the outer edge; for
			// widths 3 and 4 it is 3+4+2+1 = 10, so startX is -5.
			int totalWidth = colWidths.Sum() + colWidths.Count + 1;
			int totalHeight = rowHeights.Sum() + rowHeights.Count + 1;
			// Integer division truncates toward zero, so an odd total such as 9 gives -4 and the
			// grid sits one cell right of centre.
			int startX = -totalWidth / 2;
			int startY = -totalHeight / 2;
			
			int x = startX;
			foreach (int width in colWidths)
			{
				int y = startY;
				foreach (int height in rowHeights)
				{
					yield return AddHollowRect(x, y, width, height, Part, 0, true, false, true).ToMultiple(true);
					
					// The next cell starts one past this cell's size; with widths 3 and 4 starting
					// at -5, the second column starts at -1.
					y += height + 1;
				}
				
				x += width + 1;
			}
		}
	}
}
