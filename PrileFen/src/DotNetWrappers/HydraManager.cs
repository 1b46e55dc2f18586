/*
 * Builds newline-separated text describing a project and parses newline-separated result text.
 * HydraProject.ToString writes five header lines and then each sequence's own lines, with
 * FcpHydraSequence adding fourteen fields and three lines per marker. HydraResults.Parse reads the
 * reply top-down, sharing one position index by ref with HydraEventGroup.Parse and
 * HydraEvent.Parse, each advancing it past the lines it consumes. A failed step returns -1, which
 * the enclosing Parse passes upward, and progress and errors are logged through ParserLogging.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;

using HistogramAlgorithm;
using HydraWrapper;
using PrileFen;
using PrileFen.DotNetWrappers;
using MediaInfoWrapper;
using PrileFen.PERAXML;

namespace PrileFen.DotNetWrappers
{
	static class HydraConstants
	{
		public const string fmtStr = "{0}\n";

		public static string trueORfalse(bool torf)
		{
			// Booleans are written in upper case, as TRUE or FALSE.
			return (false == torf) ? "FALSE" : "TRUE";
		}
	}

	// ------------------------------TOP LEVEL------------------------------
	public class HydraProject
	{
		/// <summary>
		/// ToString writes sequences in insertion order; Delete_Sequence removes the first equal
		/// entry and does nothing if it is absent.
		/// </summary>
		private List<HydraSequence> sequences;
		public string _Environment;
		public string algorithm;
		public string tempDirectory;
		public bool eventNTSC;
		public int eventRateTimebase;

		public HydraProject(string _env, string algo, string tempDir, bool ntsc, int timebase)
		{
			_Environment = _env;
			algorithm = algo;
			tempDirectory = tempDir;
			eventNTSC = ntsc;
			eventRateTimebase = timebase;

			sequences = new List<HydraSequence>();
		}

		public HydraProject()
		{
			// This form leaves the string fields null, and ToString then writes empty lines for
			// them.
			sequences = new List<HydraSequence>();
		}

		public void Add_Sequence(HydraSequence newSequence)
		{
			sequences.Add(newSequence);
		}

		public void Delete_Sequence(HydraSequence oldSequence)
		{
			sequences.Remove(oldSequence);
		}


		public override string ToString()
		{
			// Layout: environment, algorithm, temp directory, TRUE/FALSE for NTSC and timebase,
			// each on its own line, followed by every sequence's text with no separator or count
			// line.
			StringBuilder buffer = new StringBuilder();

			buffer.Append(_Environment + "\n");
			buffer.Append(algorithm + "\n");
			buffer.Append(tempDirectory + "\n");
			buffer.Append(HydraConstants.trueORfalse(eventNTSC)+"\n");

			buffer.AppendFormat("{0}\n", eventRateTimebase);

			foreach (HydraSequence seq in sequences)
			{
				buffer.Append(seq.ToString());
			}
			return buffer.ToString();
		}
	}

	static public class ParserLogging
	{
		static public void LogString(string stringToLog)
		{
			// Each entry is prefixed with the local short time and ends in a newline, then passed
			// as UTF-8 bytes to the native logger.
			string stringToWrite = DateTime.Now.ToShortTimeString() + ": " + stringToLog + "\n";
			byte[] strToWrite = WELSATROUtil.UTF8BytesFromString(stringToWrite);
			HydraWrapper.HydraNativeMethods.LogString(strToWrite);
		}
	}


	// -------------------------------SEQUENCES---------------------------------
	abstract public class HydraSequence
	{
		public abstract override string ToString();
	}

	// SEQUENCES ONLY LIVE IN AUTOPLAY PROJECTS
	public class FcpHydraSequence : HydraSequence
	{
		/// <summary>
		/// ToString writes these after numMarkers, but numMarkers is written as given rather than
		/// taken from markers.Count, so callers must keep the two in step.
		/// </summary>
		public List<HydraMarkers> markers;

		// TYPES ONLY FOUND IN AUTOPLAY PROJECTS
		public string UID;
		public string AudioFileName;
		public string MediaFileName;
		public bool eventNTSC;
		public int eventRateTimebase;
		public Int64 _in;
		public Int64 _out;
		public Int64 start;
		public Int64 end;
		public Int64 subclipIn;
		public Int64 subclipOut;
		public Int64 trackIndex;
		public Int64 ordinal;
		public Int64 numMarkers;

		// CONSTRUCTOR
		public FcpHydraSequence(string id,
			string audioFile,
			string mediaFile,
			bool ntsc,
			int timebase,
			Int64 __in,
			Int64 __out,
			Int64 _start,
			Int64 _end,
			Int64 subclip_In,
			Int64 subclip_Out,
			Int64 track_Index,
			Int64 _ordinal,
			Int64 num_Markers)
		{
			UID = id;
			AudioFileName = audioFile;
			MediaFileName = mediaFile;
			eventNTSC = ntsc;
			eventRateTimebase = timebase;
			_in = __in;
			_out = __out;
			start = _start;
			end = _end;
			subclipIn = subclip_In;
			subclipOut = subclip_Out;
			trackIndex = track_Index;
			ordinal = _ordinal;
			numMarkers = num_Markers;
			markers = new List<HydraMarkers>();
		}

		public FcpHydraSequence()
		{
			markers = new List<HydraMarkers>();
		}

		public override string ToString()
		{
			// Fourteen lines in constructor order, with the boolean as TRUE/FALSE, then label, in
			// and out for each marker.
			StringBuilder buffer = new StringBuilder();

			buffer.Append(UID + "\n");
			buffer.Append(AudioFileName + "\n");
			buffer.Append(MediaFileName + "\n");
			buffer.Append(HydraConstants.trueORfalse(eventNTSC) + "\n");
			buffer.AppendFormat("{0}\n", eventRateTimebase);
			buffer.AppendFormat("{0}\n", _in);
			buffer.AppendFormat("{0}\n", _out);
			buffer.AppendFormat("{0}\n", start);
			buffer.AppendFormat("{0}\n", end);
			buffer.AppendFormat("{0}\n", subclipIn);
			buffer.AppendFormat("{0}\n", subclipOut);
			buffer.AppendFormat("{0}\n", trackIndex);
			buffer.AppendFormat("{0}\n", ordinal);
			buffer.AppendFormat("{0}\n", numMarkers);
			foreach (HydraMarkers marker in markers)
			{
				buffer.Append(marker.ToString());
			}
			return buffer.ToString();
		}
	} // end sequence

	public class HydraMarkers
	{
		private string _label;
		private Int64 _in;
		private Int64 _out;

		public string label
		{
			get { return _label; }
			set { _label = value; }
		}
		public Int64 inPosition
		{
			get { return _in; }
			set { _in = value; }
		}
		public Int64 outPosition
		{
			get { return _out; }
			set { _out = value; }
		}

		public HydraMarkers(string _label, Int64 __in, Int64 __out)
		{
			// The parameter named _label shadows the field, so the label is set through the
			// property while in and out go straight to the fields.
			label = _label;
			_in = __in;
			_out = __out;
		}

		public override string ToString()
		{
			StringBuilder buffer = new StringBuilder();
			buffer.AppendFormat("{0}\n", label);
			buffer.AppendFormat("{0}\n", _in);
			buffer.AppendFormat("{0}\n", _out);
			return buffer.ToString();
		}
	}

	// -----------------------------RESULTS TYPES------------------------------
	public class HydraResults
	{
		/// <summary>
		/// Holds the count read from the first result line; after a failed parse in the string
		/// constructor it keeps that count although the group list is emptied.
		/// </summary>
		private int _numEventGroups;

		private List<HydraEventGroup> _eventGroupResults;

		public int numEventGroups
		{
			get { return _numEventGroups; }
			set { _numEventGroups = value; }
		}
		public List<HydraEventGroup> eventGroupResults
		{
			get { return _eventGroupResults; }
		}

		// CONSTRUCTOR
		public HydraResults(string rs)
		{
			_eventGroupResults = new List<HydraEventGroup>();
			// On failure the partly filled list is cleared, so callers see either every group or
			// none.
			if (Parse(rs) == -1)
			{
				ParserLogging.LogString("Error Parsing Hydra results.");
				_eventGroupResults.Clear();
			}
		}
		public HydraResults()
		{
			_eventGroupResults = new List<HydraEventGroup>();
		}

		// IMPLEMENTATION
		public int Parse(string resultsFromHydra)
		{
			// Invariant culture makes the later Double.Parse of slopes accept a dot as the decimal
			// mark whatever the machine's locale; the setting stays on the calling thread after
			// Parse returns.
			Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

			char[] allSeparators = { '\n' };
			string[] substrings = resultsFromHydra.Split(allSeparators);
			int position = 0;
			int loopSanity;
			HydraEventGroup hydraEventGroup;
			int parseGroupResults;

			if (null == substrings)
			{
				ParserLogging.LogString("Error breaking apart Hyrda output string into smaller substrings");
				return -1;
			}

			try
			{
				// A non-number or empty first line logs and returns -1 before any group is read.
				numEventGroups = Int32.Parse(substrings[position]);
				ParserLogging.LogString("Parsed numEventGroups at line " + position + ".  Got " + numEventGroups + " from string " + substrings[position]);
			}
			catch (Exception e)
			{
				ParserLogging.LogString("Error parsing number of groups at position " + position + " :" + e.Message);
				ParserLogging.LogString("Expected int got: " + substrings[position]);
				return -1;
			}
			position++;

			// Each group reads from and advances the shared position; a zero or negative count
			// reads no groups and still returns 0.
			for (loopSanity = 0; loopSanity < numEventGroups; loopSanity++)
			{
				hydraEventGroup = new HydraEventGroup();

				parseGroupResults = hydraEventGroup.Parse(substrings, ref position);

				if (parseGroupResults == -1)
				{
					ParserLogging.LogString("Error parsing EventGroup");
					return -1;
				}
				eventGroupResults.Add(hydraEventGroup);
			}

			return 0;
		}
	}

	public class HydraEventGroup
	{
		private int _numEvents;
		private List<HydraEvent> _eventResults;

		public int numEvents
		{
			get { return _numEvents; }
			set { _numEvents = value; }
		}
		public List<HydraEvent> eventResults
		{
			get { return _eventResults; }
		}

		public HydraEventGroup()
		{
			_eventResults = new List<HydraEvent>();
		}

		// IMPLEMENTAIION
		public int Parse(string[] eventGroupStrings, ref int position)
		{
			int loopSanity;
			HydraEvent hydraEvent;
			int parseEventResults;

			// Reads the event count at position, then numEvents events of four lines each, leaving
			// position just past the last one.
			try
			{
				numEvents = Int32.Parse(eventGroupStrings[position]);
				ParserLogging.LogString("Parsed numEvents at line " + position + ".  Got " + numEvents + " from string " + eventGroupStrings[position]);
			}
			catch (Exception e)
			{
				ParserLogging.LogString("Error parsing number of events at position " + position + " :" + e.Message);
				ParserLogging.LogString("Expected int got: " + eventGroupStrings[position]);
				return -1;
			}
			position = position + 1;

			for (loopSanity = 0; loopSanity < numEvents; loopSanity++)
			{
				hydraEvent = new HydraEvent();

				parseEventResults = hydraEvent.Parse(eventGroupStrings, ref position);

				if (parseEventResults == -1)
				{
					ParserLogging.LogString("Error parsing Events");
					// Events already added stay in this group, and the -1 makes HydraResults.Parse
					// stop as well.
					return -1;
				}
				eventResults.Add(hydraEvent);
			}

			return 0;
		}
	}

	public class HydraEvent
	{
		private string _UUID;
		private Int64 _start;
		private Int64 _end;
		private double _slope;

		public string UUID
		{
			get { return _UUID; }
			set { _UUID = value; }
		}
		public Double slope
		{
			get { return _slope; }
			set { _slope = value; }
		}

		public Int64 start
		{
			get { return _start; }
			set { _start = value; }
		}
		public Int64 end
		{
			get { return _end; }
			set { _end = value; }
		}

		public HydraEvent()
		{
			UUID = "";
			start = 0;
			end = 0;
		}

		public int Parse(string[] EventStrings, ref int position)
		{
			// The id line is taken verbatim, so an empty line is accepted as the id; this read
			// sits outside any try, so running off the end of the array throws instead of
			// returning -1.
			UUID = EventStrings[position];
			ParserLogging.LogString("UUID at line " + position + ":" + EventStrings[position]);
			position = position + 1;

			try
			{
				start = Int64.Parse(EventStrings[position]);
                ParserLogging.LogString("Parsed start at line " + position + ".  Got " + start + " from string " + EventStrings[position]);
			}
			catch (Exception e)
			{
				ParserLogging.LogString("Error Hydra Line " + position + " :" + e.Message);
				ParserLogging.LogString("Expexted long for start, got: " + EventStrings[position]);
				return -1;
			}
			position = position + 1;
			
			try
			{
				end = Int64.Parse(EventStrings[position]);
                ParserLogging.LogString("Parsed end at line " + position + ".  Got " + end + " from string " + EventStrings[position]);
			}
			catch (Exception e)
			{
				ParserLogging.LogString("Error Hydra Line " + position + " :" + e.Message);
				ParserLogging.LogString("Expexted long for end, got: " + EventStrings[position]);
				return -1;
			}
			position = position + 1;

			try
			{
				// Double.Parse uses the thread's current culture, which HydraResults.Parse sets to
				// invariant before this runs.
				slope = Double.Parse(EventStrings[position]);
                ParserLogging.LogString("Parsed slope at line " + position + ".  Got " + slope + " from string " + EventStrings[position]);
			}
			catch (Exception e)
			{
				ParserLogging.LogString("Error Hydra Line " + position + " :" + e.Message);
				ParserLogging.LogString("Expexted double for slope, got: " + EventStrings[position]);
				return -1;
			}
			// Leaves position at the next event's id line or the next group's count line.
			position = position + 1;

			return 0;
		}
	}
}
