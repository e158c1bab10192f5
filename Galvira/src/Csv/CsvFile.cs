using System.IO;

namespace Galvira.Csv
{
	/// <summary>
	/// Writes lines of separated values. A value holding the separator, the quote or a line break
	/// is put in quotes, with its quotes doubled.
	/// </summary>
	public class CsvFile
	{
		private readonly char m_cSeparator;
		private readonly char m_cQuote;
		private TextWriter m_aWriter;

		public CsvFile(char cSeparator, char cQuote)
		{
			m_cSeparator = cSeparator;
			m_cQuote = cQuote;
		}

		/// <summary>Writes the lines that follow to aWriter.</summary>
		public void Create(TextWriter aWriter)
		{
			m_aWriter = aWriter;
		}

		public void WriteLine(CsvValues vValues)
		{
			for (int i = 0; i < vValues.Count; i++)
			{
				if (i > 0)
				{
					m_aWriter.Write(m_cSeparator);
				}
				m_aWriter.Write(_Quote(vValues[i] ?? string.Empty));
			}
			m_aWriter.WriteLine();
		}

		/// <summary>Writes out what is buffered and lets go of the writer; the caller closes it.</summary>
		public void Close()
		{
			m_aWriter?.Flush();
			m_aWriter = null;
		}

		private string _Quote(string sValue)
		{
			if (sValue.IndexOfAny(new[] { m_cSeparator, m_cQuote, '\n', '\r' }) < 0)
			{
				return sValue;
			}
			string sQuote = m_cQuote.ToString();
			return sQuote + sValue.Replace(sQuote, sQuote + sQuote) + sQuote;
		}
	}

	/// <summary>The values of one line of a CSV file, by column.</summary>
	public class CsvValues
	{
		private readonly string[] m_vsValues;

		/// <summary>nCount empty values for a line of aFile.</summary>
		public CsvValues(CsvFile aFile, int nCount)
		{
			m_vsValues = new string[nCount];
		}

		public int Count => m_vsValues.Length;

		public string this[int nIndex]
		{
			get { return m_vsValues[nIndex]; }
			set { m_vsValues[nIndex] = value; }
		}
	}
}
