using Halfling.Graphics;
using System;
using System.IO;

namespace Halfling.Geometry
{
	/// <summary>
	/// Provides extension methods for reading and writing geometry structs.
	/// </summary>
	public static partial class Extensions
	{
		#region BinaryWriter

		/// <summary>
		/// Writes a Vector2 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The Vector2 to write.</param>
		public static void Write(this BinaryWriter writer, Vector2 v)
		{
			// An extension method can be called on a null reference. This check reports
			// ArgumentNullException naming writer instead of failing inside the first Write call.
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(v.X);
			writer.Write(v.Y);
		}

		/// <summary>
		/// Writes a Vector3 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The Vector3 to write.</param>
		public static void Write(this BinaryWriter writer, Vector3 v)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(v.X);
			writer.Write(v.Y);
			writer.Write(v.Z);
		}

		/// <summary>
		/// Writes a Vector4 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The Vector4 to write.</param>
		public static void Write(this BinaryWriter writer, Vector4 v)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(v.X);
			writer.Write(v.Y);
			writer.Write(v.Z);
			writer.Write(v.W);
		}

		/// <summary>
		/// Writes an IntVector2 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The IntVector2 to write.</param>
		public static void Write(this BinaryWriter writer, IntVector2 v)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Int vectors write 4-byte ints rather than floats. They are read back with ReadInt32
			// in the same order.
			writer.Write(v.X);
			writer.Write(v.Y);
		}

		/// <summary>
		/// Writes an IntVector3 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The IntVector3 to write.</param>
		public static void Write(this BinaryWriter writer, IntVector3 v)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(v.X);
			writer.Write(v.Y);
			writer.Write(v.Z);
		}

		/// <summary>
		/// Writes an IntVector4 to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="v">The IntVector4 to write.</param>
		public static void Write(this BinaryWriter writer, IntVector4 v)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(v.X);
			writer.Write(v.Y);
			writer.Write(v.Z);
			writer.Write(v.W);
		}

		/// <summary>
		/// Writes an Angle to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="a">The Angle to write.</param>
		public static void Write(this BinaryWriter writer, Angle a)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write((float)a);
		}

		/// <summary>
		/// Writes a Direction to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="d">The Direction to write.</param>
		public static void Write(this BinaryWriter writer, Direction d)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Writes the wrapped radians. ReadDirection sends them through the constructor again.
			writer.Write((float)d);
		}

		/// <summary>
		/// Writes a Circle to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="c">The Circle to write.</param>
		public static void Write(this BinaryWriter writer, Circle c)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Layout is center X, center Y, then radius, 12 bytes, in the order ReadCircle
			// expects.
			writer.Write(c.Center);
			writer.Write(c.Radius);
		}

		/// <summary>
		/// Writes an Arc to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="a">The Arc to write.</param>
		public static void Write(this BinaryWriter writer, Arc a)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Stored as two floats, 8 bytes: near edge radians, then width. ReadArc rewraps the
			// near edge through ReadDirection and keeps the width as stored.
			writer.Write((float)a.NearEdge);
			writer.Write((float)a.Width);
		}

		/// <summary>
		/// Writes a Sector to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="s">The Sector to write.</param>
		public static void Write(this BinaryWriter writer, Sector s)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// 20 bytes: the 12-byte circle followed by the 8-byte arc, the same order ReadSector
			// reads.
			writer.Write(s.Circle);
			writer.Write(s.Arc);
		}

		/// <summary>
		/// Writes a Rect to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="r">The Rect to write.</param>
		public static void Write(this BinaryWriter writer, Rect r)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// 16 bytes in the order X, Y, Width, Height, matched by ReadRect.
			writer.Write(r.X);
			writer.Write(r.Y);
			writer.Write(r.Width);
			writer.Write(r.Height);
		}

		/// <summary>
		/// Writes an IntRect to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="ir">The IntRect to write.</param>
		public static void Write(this BinaryWriter writer, IntRect ir)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(ir.X);
			writer.Write(ir.Y);
			writer.Write(ir.Width);
			writer.Write(ir.Height);
		}

		/// <summary>
		/// Writes a Line to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="l">The Line to write.</param>
		public static void Write(this BinaryWriter writer, Line l)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// Line, Ray and Segment share this 16-byte two-point layout, so the bytes alone do not
			// record which type was written.
			writer.Write(l.Point1);
			writer.Write(l.Point2);
		}

		/// <summary>
		/// Writes a Ray to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="r">The Ray to write.</param>
		public static void Write(this BinaryWriter writer, Ray r)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(r.Point1);
			writer.Write(r.Point2);
		}

		/// <summary>
		/// Writes a Segment to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="s">The Segment to write.</param>
		public static void Write(this BinaryWriter writer, Segment s)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			writer.Write(s.Point1);
			writer.Write(s.Point2);
		}

		/// <summary>
		/// Writes a Matrix to a BinaryWriter.
		/// </summary>
		/// <param name="writer">This BinaryWriter.</param>
		/// <param name="m">The Matrix to write.</param>
		public static void Write(this BinaryWriter writer, Matrix m)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			// x is the outer loop. ReadMatrix must nest its loops the same way, or the matrix
			// comes back transposed. A matrix takes 64 bytes.
			for (int x = 0; x < 4; x++)
			{
				for (int y = 0; y < 4; y++)
				{
					writer.Write(m[x, y]);
				}
			}
		}

		#endregion

		#region BinaryReader

		/// <summary>
		/// Reads a Vector2 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Vector2 that was read.</returns>
		public static Vector2 ReadVector2(this BinaryReader reader)
		{
			// Each read advances the stream. If the stream ends early, BinaryReader throws
			// EndOfStreamException and the bytes already read stay consumed.
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// C# evaluates arguments left to right, so the first float read becomes X, matching
			// the order Write uses. This takes 8 bytes.
			return new Vector2(reader.ReadSingle(), reader.ReadSingle());
		}

		/// <summary>
		/// Reads a Vector3 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Vector3 that was read.</returns>
		public static Vector3 ReadVector3(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
		}

		/// <summary>
		/// Reads a Vector4 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Vector4 that was read.</returns>
		public static Vector4 ReadVector4(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			return new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
		}

		/// <summary>
		/// Reads an IntVector2 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The IntVector2 that was read.</returns>
		public static IntVector2 ReadIntVector2(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// Arguments are evaluated left to right, so the ints come back as X then Y, each a
			// 4-byte Int32.
			return new IntVector2(reader.ReadInt32(), reader.ReadInt32());
		}

		/// <summary>
		/// Reads an IntVector3 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The IntVector3 that was read.</returns>
		public static IntVector3 ReadIntVector3(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			return new IntVector3(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
		}

		/// <summary>
		/// Reads an IntVector4 from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The IntVector4 that was read.</returns>
		public static IntVector4 ReadIntVector4(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			return new IntVector4(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
		}

		/// <summary>
		/// Reads an Angle from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Angle that was read.</returns>
		public static Angle ReadAngle(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			return new Angle(reader.ReadSingle());
		}

		/// <summary>
		/// Reads a Direction from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Direction that was read.</returns>
		public static Direction ReadDirection(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// The constructor rewraps the stored value into [-Pi, Pi).
			return new Direction(reader.ReadSingle());
		}

		/// <summary>
		/// Reads a Circle from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Circle that was read.</returns>
		public static Circle ReadCircle(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// Every field is assigned before return to satisfy definite assignment, in the same
			// order Write(Circle) emits them.
			Circle c;
			c.Center = reader.ReadVector2();
			c.Radius = reader.ReadSingle();
			return c;
		}

		/// <summary>
		/// Reads an Arc from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Arc that was read.</returns>
		public static Arc ReadArc(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Arc a;
			// Must match Write(Arc): near edge first, then width.
			a.NearEdge = reader.ReadDirection();
			a.Width = reader.ReadAngle();
			return a;
		}

		/// <summary>
		/// Reads a Sector from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Sector that was read.</returns>
		public static Sector ReadSector(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Sector s;
			s.Circle = reader.ReadCircle();
			s.Arc = reader.ReadArc();
			return s;
		}

		/// <summary>
		/// Reads a Rect from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Rect that was read.</returns>
		public static Rect ReadRect(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Rect r;
			r.X = reader.ReadSingle();
			r.Y = reader.ReadSingle();
			r.Width = reader.ReadSingle();
			r.Height = reader.ReadSingle();
			return r;
		}

		/// <summary>
		/// Reads an IntRect from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The IntRect that was read.</returns>
		public static IntRect ReadIntRect(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			IntRect r;
			r.X = reader.ReadInt32();
			r.Y = reader.ReadInt32();
			r.Width = reader.ReadInt32();
			r.Height = reader.ReadInt32();
			return r;
		}

		/// <summary>
		/// Reads a Line from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Line that was read.</returns>
		public static Line ReadLine(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Line l;
			l.Point1 = reader.ReadVector2();
			l.Point2 = reader.ReadVector2();
			return l;
		}

		/// <summary>
		/// Reads a Ray from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Ray that was read.</returns>
		public static Ray ReadRay(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Ray r;
			r.Point1 = reader.ReadVector2();
			r.Point2 = reader.ReadVector2();
			return r;
		}

		/// <summary>
		/// Reads a Segment from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Segment that was read.</returns>
		public static Segment ReadSegment(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			Segment s;
			s.Point1 = reader.ReadVector2();
			s.Point2 = reader.ReadVector2();
			return s;
		}

		/// <summary>
		/// Reads a Matrix from a BinaryReader.
		/// </summary>
		/// <param name="reader">This BinaryReader.</param>
		/// <returns>The Matrix that was read.</returns>
		public static Matrix ReadMatrix(this BinaryReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}

			// Fills all 16 cells in the order Write emits them.
			Matrix m = default!;
			for (int x = 0; x < 4; x++)
			{
				for (int y = 0; y < 4; y++)
				{
					m[x, y] = reader.ReadSingle();
				}
			}
			return m;
		}

		#endregion
	}
}
