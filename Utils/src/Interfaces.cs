/*
 * Declares build variants, where Internal and release are aliases with the same values as
 * InternalRelease and PublicRelease, plus two obsolete painting interfaces that draw through
 * IGraphics.
 */
using System.Windows.Forms;
using BasicLib.Graphic;

namespace Utils
{
	public enum VersionType
	{
		PublicRelease,
		InternalRelease,
		Development,
		MaxQuant,
		Valvabex,
		Full,
		StandardNormalFlow,
		Internal = InternalRelease,
		release = PublicRelease
	}

	[System.Obsolete]
	public interface IPaintable
	{
		void DoPaint2(IGraphics g, Control container, int addx, int addy);
	}

	[System.Obsolete]
	public interface IGridView
	{
		void DoPaint(IGraphics graphics);
	}
}
