/*
 * Drives a native audio synchronization engine for a project. Media from each bin is serialized
 * into a newline-delimited text record and passed with a progress callback to Hydra2Main, and the
 * newline-delimited result is parsed back into clip groups and start times on the project's media.
 * A single shared instance holds per-sync state: the current project, the frame rate, a
 * UUID-to-media dictionary and drift flags. That state is valid from getHydraInput until the
 * cleanup in Sync or SyncPair, and statically held delegates route native progress callbacks to
 * the instance while a sync runs. Full syncs rebuild clip groups from intermediate results and can
 * cancel themselves when audio drift is found, while pair syncs join two clips from different bins
 * into one group.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Globalization;
using System.Linq;

using WELSATROModel;
using WELSATROModel.Interfaces;
using PrileFen;
using PrileFen.DotNetWrappers;
using CMTimeManaged;
using DotNetWrappers = PrileFen.DotNetWrappers;

namespace PE3Hydra
	{
	public class WELSATROHydraInterface
		{
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate void delProgressUpdateClipGroupUniverse(IntPtr szFromHydra);

		/// <summary>
		/// Eagerly created sole instance; Sync and SyncPair also lock on it, so only one sync of
		/// either kind runs at a time.
		/// </summary>
		static WELSATROHydraInterface m_singleton_instance = new WELSATROHydraInterface();

		public static WELSATROHydraInterface GetInstance()
			{
			return m_singleton_instance;
			}

		/// <summary>
		/// Fixed capacity in bytes of the buffer the native call writes its result text into; the
		/// buffer is trimmed before decoding.
		/// </summary>
		private const int	g_Hydra2OutBufferSize	= 0x00100000;

		private WELSATROHydraInterface()
			{
			}

		/// <summary>
		/// Instance the static progress delegates forward to; it is non-null only from setup inside
		/// Sync or SyncPair until their finally blocks, so callbacks arriving outside a sync are
		/// ignored.
		/// </summary>
		static WELSATROHydraInterface	m_HydraInterfaceCurrent		= null;
		/// <summary>
		/// Status monitor for the running sync, read by OnProgress and the StartMatching delegate;
		/// cleared together with m_HydraInterfaceCurrent.
		/// </summary>
		static IPDNStatusMonitor	m_StatusMonitor				= null;

		// declared here to ensure that these delegates will never be freed by the GC
		static ProgressStartPassDelegate		StartPass				= (int pass)					=>	{ if (m_HydraInterfaceCurrent == null) return;
																										  m_HydraInterfaceCurrent.progressStartPass(pass); };
		/// <summary>
		/// Converts both native ANSI strings to media UUIDs, which progressStartMatching looks up
		/// in m_mediaDictionary.
		/// </summary>
		static ProgressStartMatchingDelegate	StartMatching			= (IntPtr szMediaGuid1, IntPtr szMediaGuid2)	=>	{ if (m_HydraInterfaceCurrent == null) return;
																										  string mediaGuid1 = Marshal.PtrToStringAnsi(szMediaGuid1);
																										  string mediaGuid2 = Marshal.PtrToStringAnsi(szMediaGuid2);
																										  m_HydraInterfaceCurrent.progressStartMatching(mediaGuid1, mediaGuid2, m_StatusMonitor); };
		static ProgressDoneMatchingDelegate		DoneMatching			= ()							=>	{ if (m_HydraInterfaceCurrent == null) return;
																										  m_HydraInterfaceCurrent.progressDoneMatching(); };
		/// <summary>
		/// Each intermediate result is parsed under a lock on the current project, the same object
		/// Sync locks for final processing, so two threads do not rebuild the project's clip groups
		/// at once.
		/// </summary>
		static ProgressUpdateClipGroupUniverseDelegate	UpdateClipGroupUniverse	= (IntPtr szFromHydra)			=>  { if (m_HydraInterfaceCurrent == null) return;
																										  string sFromHydra = Marshal.PtrToStringAnsi(szFromHydra);
																									      // A null native pointer converts to a null string,
																									      // in which case the update is skipped.
																									      if (null != sFromHydra)
																											{
																										    lock (m_HydraInterfaceCurrent.CurrentProject)
																										      {
																										      m_HydraInterfaceCurrent.processIntermediateHydraOutput(sFromHydra);
																										      }
																											}
																										};

		/// <summary>
		/// Written as the first two lines of every input record.
		/// </summary>
		const string HYDRA_ENVIRONMENT	= "FCP_SEQUENCE";
		const string HYDRA_ALGORITHM	= "smel";
		const char   HYDRA_EOL			= '\n';
		const string HYDRA_TRUE			= "TRUE";
		const string HYDRA_FALSE		= "FALSE";

		/// <summary>
		/// Return codes of Hydra2Main handled by HydraSync; LINK_INEFFICIENCY is processed like
		/// SUCCESS, and any other code not listed here is treated as an error.
		/// </summary>
		const int    HYDRA_RESULT_SUCCESS					= 0;
		const int    HYDRA_RESULT_EMPTY						= 2;
		const int    HYDRA_RESULT_CANCELLED					= 3;
		const int    HYDRA_RESULT_LINK_INEFFICIENCY			= 4;
		/// <summary>
		/// Minimum absolute drift, in frames over a whole clip, that makes
		/// processIntermediateHydraOutput store a bin slope and cancel the run.
		/// </summary>
		const double HYDRA_DRIFT_CORRECT_MIN_TOTAL_FRAMES	= 2.0;

		/// <summary>
		/// Rate used to convert times to frame indexes and back; set by getHydraInput, so results
		/// are only read consistently with the input built in the same sync.
		/// </summary>
		double			m_projectFrameRate;
		/// <summary>
		/// Integer rate written into the input; starts at 600 and may be replaced by
		/// WELSATROUtil.isNTSC through its ref argument.
		/// </summary>
		int				m_projectFrameRateForFCP;
		bool			m_IsNTSC;

		IPDNProject		CurrentProject = null;

		/// <summary>
		/// Pass number last reported by the StartPass callback; pass 2 changes the status text in
		/// progressStartMatching.
		/// </summary>
		int				m_currentPass = 0;

		/// <summary>
		/// Maps each media UUID seen by getHydraInput back to its media; rebuilt for every input
		/// and set to null after each sync.
		/// </summary>
		Dictionary<string, IPDNMedia> m_mediaDictionary = null;

		/// <summary>
		/// Set when intermediate output finds large drift and cancels the run; Sync copies both
		/// fields to its out parameters in its finally block.
		/// </summary>
		bool			m_driftDetected;
		int				m_driftBinIndex;

		/// <summary>
		/// Every field of the input record is written as its own line ending in HYDRA_EOL.
		/// </summary>
		void AppendString(System.Text.StringBuilder toHydra, string suffix)
			{
			toHydra.Append(suffix);
			toHydra.Append(HYDRA_EOL);
			}

		void AppendInt(System.Text.StringBuilder toHydra, int suffix)
			{
			AppendString(toHydra, suffix.ToString());
			}

		/// <summary>
		/// Booleans are written as the literal TRUE or FALSE lines.
		/// </summary>
		void AppendBool(System.Text.StringBuilder toHydra, bool suffix)
			{
			if (suffix)
				AppendString(toHydra, HYDRA_TRUE);
			else
				AppendString(toHydra, HYDRA_FALSE);
			}

		// convert media lists into Hydra input string
		String getHydraInput(List<IPDNMedia[]> mediaArrays, object markerLocationValue)
			{
			// Counts positions in mediaArrays, not the bins' own Index, so in a pair sync the two
			// clips get 0 and 1.
			int mediaBin = 0;
			System.Text.StringBuilder toHydra = new System.Text.StringBuilder();

			//
			// general things on first line
			//
			
			m_projectFrameRate = CurrentProject.FrameRate;

			// Default integer rate in case isNTSC leaves the ref argument unchanged.
			m_projectFrameRateForFCP = 600; // default;
			m_IsNTSC = false; // default;
			m_IsNTSC = WELSATROUtil.isNTSC(m_projectFrameRate, ref m_projectFrameRateForFCP);

			// For a non-standard rate the double rate is replaced by the integer one, so every
			// frame index written below and every frame read back from results uses that integer
			// rate.
			if (false == WELSATROUtil.isStandardFrameRate(m_projectFrameRate))
				m_projectFrameRate = m_projectFrameRateForFCP;

			AppendString(toHydra, HYDRA_ENVIRONMENT);
			AppendString(toHydra, HYDRA_ALGORITHM);
			AppendString(toHydra, PLogUtil.PLogFolder());
			AppendBool(toHydra, m_IsNTSC);
			AppendInt(toHydra, m_projectFrameRateForFCP);

			//
			// each source bin
			//
			
			m_mediaDictionary = new Dictionary<string, IPDNMedia>((int)CurrentProject.TotalClips());

			// Each array is one bin, taken in list order; its position becomes mediaBin in the
			// flags field.
			foreach (IPDNMedia[] mediaArray in mediaArrays)
				{
				int mediaClipIndex = 0;
				ulong audioDecimationFactor = CurrentProject.AudioDecimationFactor;
				foreach (IPDNMedia media in mediaArray)
					{
					// Every media is registered, even one skipped below for lacking an audio path;
					// Dictionary.Add throws if two media share a UUID, which aborts input
					// generation.
					m_mediaDictionary.Add(media.UUID, media);
					string  audioPath = media.AudioPathForDecimationFactor(audioDecimationFactor);
					// Media without an audio file at the project's decimation factor get no block
					// and do not advance mediaClipIndex, so clip indexes count only written clips.
					if (!String.IsNullOrEmpty(audioPath))
						{
						AppendString(toHydra, media.UUID);
						AppendString(toHydra, audioPath);
						AppendString(toHydra, media.FirstDriftCorrectedOrPrimaryPath);
						AppendBool(toHydra, m_IsNTSC);
						AppendInt(toHydra, m_projectFrameRateForFCP);
						CMTime startFrame	= media.StartUsingClipGroup;
						CMTime durFrame		= media.ClipDuration;
						CMTime inFrame		= media.In;

						// Times are converted to frame indexes at m_projectFrameRate by
						// WELSATROUtil.scale; the end index is the start plus the converted
						// duration, not a converted end time.
						int startFrameIndex	= WELSATROUtil.scale((double)startFrame.value, (double)startFrame.timescale, m_projectFrameRate);
						int endFrameIndex	= startFrameIndex + WELSATROUtil.scale((double)durFrame.value , (double)durFrame.timescale , m_projectFrameRate);
						int offsetIndex		= WELSATROUtil.scale((double)inFrame.value   , (double)inFrame.timescale   , m_projectFrameRate);

						// Source in and out frames, where out is the offset plus the clip length;
						// offset 100, start 40 and end 290 write 100 and 350.
						AppendInt(toHydra, offsetIndex);
						AppendInt(toHydra, offsetIndex + endFrameIndex - startFrameIndex);
						AppendInt(toHydra, startFrameIndex);		// where Hydra thinks clip starts
						AppendInt(toHydra, endFrameIndex);			// and ends on timeline
						AppendInt(toHydra, 0);						// color white
						AppendInt(toHydra, 0x00000000);				// no flags
						// Flags carry the bin position, plus 10000 when the bin has a known media
						// type; bin 2 with a typed bin writes 10002, and an Unknown bin 2 writes
						// 2.
						int flags = mediaBin;
						if (WELSATROModel.Interfaces.WELSATROMediaType.Unknown != media.MediaBin.MediaType) {
							flags += 10000;
						}
						AppendInt(toHydra, flags);	// Flags
						AppendInt(toHydra, mediaClipIndex);			// MediaIndex 

						// outIndex counts the named time attributes that follow; it is incremented
						// only right after a matching string is assigned, so the count written
						// equals the number of name, value, 1 triples appended.
						int outIndex = 0;
						string greenDay_00 = null;
						string greenDay_01 = null;
						string greenDay_02 = null;
						try
							{
							// Time attributes are gathered only when the project enables
							// UseGreenDay; otherwise the count line is 0 with nothing after it.
							if (CurrentProject.UseGreenDay)
								{
								DateTime prDateTime = media.ModifiedDateTime;
								// Unix epoch; every attribute is whole seconds since it, computed
								// from UTC times.
								DateTime ncDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

								// For audio-only media flagged IsH4n, the media creation time is
								// estimated as the file modified time minus the clip duration;
								// modified at 10000 s with a 600 s clip gives 9400.
								if (media.IsAudioOnly && media.IsH4n)
									{
									double noiseFileCreationTime = (prDateTime.ToUniversalTime() - ncDateTime).TotalSeconds;
									double noiseMediaCreationTime = noiseFileCreationTime - media.ClipDurationSeconds;

									greenDay_00 = Math.Floor(noiseMediaCreationTime).ToString();
									outIndex++;
									}
								else
									{
									// Other media use the metadata creation string; a parse
									// failure is logged and only drops this attribute, leaving the
									// file time below.
									string creationAttribute = media.CreationDateTimeFromMetadata;
									if ((null != creationAttribute) && (creationAttribute.Length > 0))
										{
										try
											{
											DateTime crDateTime = DateTime.Parse(creationAttribute);
											greenDay_00 = Math.Floor((crDateTime.ToUniversalTime() - ncDateTime).TotalSeconds).ToString();
											outIndex++;
											}
										catch (Exception e)
											{
											PLogUtil.PDatedLog("Exception parsing creation time data. Exception = " + e.ToString());
											}
										}
									}
                                // The file modified time is added whenever UseGreenDay is on,
                                // unless an exception was raised earlier in the block.
                                greenDay_01 = Math.Floor((prDateTime.ToUniversalTime() - ncDateTime).TotalSeconds).ToString();
                                outIndex++;
                                }
							}
						catch (Exception e)
							{
							// A failure while gathering times is logged, and the media's block is
							// still completed with the attributes already set.
							PLogUtil.PDatedLog("Exception parsing GreenDay data. Exception = " + e.ToString());
							}

						AppendInt(toHydra, outIndex);
						if (null != greenDay_00)
							{
							AppendString(toHydra, "_MediaCreationTime");
							AppendString(toHydra, greenDay_00);
							AppendInt(toHydra, 1);
							}
						if (null != greenDay_01)
							{
							AppendString(toHydra, "_FileCreationTime");
							AppendString(toHydra, greenDay_01);
							AppendInt(toHydra, 1);
							}
						if (null != greenDay_02)
							{
							AppendString(toHydra, "_TimecodeStartTime");
							AppendString(toHydra, greenDay_02);
							AppendInt(toHydra, 1);
							}

						mediaClipIndex++;
						}
					}
				mediaBin++;
				}
			return toHydra.ToString();
			}

		/// <summary>
		/// Clears WasUpdatedBySyncProgress on every media so finalizeUpdate can find the media a
		/// result did not mention.
		/// </summary>
		void prepareForUpdate()
			{
			foreach (IPDNMediaBin mediaBin in CurrentProject.MediaBins)
				{
				foreach (IPDNMedia media in mediaBin.MediaSet)
					{
					media.WasUpdatedBySyncProgress = false;
					}
				}
			}

		/// <summary>
		/// Must follow prepareForUpdate and the parsing that sets the flags. Media not placed by
		/// the latest result, and not already unexamined, are reset to Start zero in a new
		/// unexamined group of their own. Empty groups are then dropped and the timeline is laid
		/// out again.
		/// </summary>
		void finalizeUpdate()
			{
			foreach (IPDNMediaBin mediaBin in CurrentProject.MediaBins)
				{
				foreach (IPDNMedia media in mediaBin.MediaSet)
					{
					if (!media.WasUpdatedBySyncProgress)
						{
						if (WELSATROClipGroupType.kClipGroupTypeUnexamined != media.ClipGroup.ClipGroupType)
							{
							media.Start = CMTime.kCMTimeZero;
							media.ClipGroup = new WELSATROClipGroup(media.MediaBin.Project, WELSATROClipGroupType.kClipGroupTypeUnexamined, null);
							}
						}
					}
				}

			// remove empty clip groups
			CurrentProject.RemoveEmptyClipGroups();

			// this will make sure Start times are synced up with adjustments to disk
			CurrentProject.RefreshTimelineLayout();
			}

		void progressStartPass(int pass)
			{
			m_currentPass = pass;
			}

		/// <summary>
		/// Native progress callback: stores the fraction, then blocks the calling thread while the
		/// monitor is paused, polling every 250 ms, until it is resumed or the run is cancelled; it
		/// returns 0 each time.
		/// </summary>
		int OnProgress(float progress, IntPtr context)
			{
			m_StatusMonitor.ProgressValue = (double)progress;

			if (m_StatusMonitor.IsSynchronizingPaused) m_StatusMonitor.ProgressText = "Sync paused";

			while (m_StatusMonitor.IsSynchronizingPaused && !DotNetWrappers.HydraNativeMethods.IsHydraCancelled()) Thread.Sleep(250);

			m_StatusMonitor.ProgressText = "Synchronizing";

			return 0;
			}
		
		/// <summary>
		/// Shows which two media are being compared: the one in the lower-indexed bin gets the
		/// bottom indicator and the other the top; equal indexes fall to the else branch.
		/// </summary>
		void progressStartMatching(String mediaGuid1, String mediaGuid2, IPDNStatusMonitor statusMonitor)
			{
			if (CurrentProject == null || CurrentProject == null)
				return;

			if (statusMonitor != null)
				{
				if (m_currentPass == 2) statusMonitor.ProgressText = "Synchronizing (trying really hard)";
				else statusMonitor.ProgressText = "Synchronizing";
				}

			CurrentProject.ClearHighlightedMedia();
			IPDNMedia media1 = m_mediaDictionary[mediaGuid1];
			IPDNMedia media2 = m_mediaDictionary[mediaGuid2];
			if ((media1 != null) && (media2 != null))
				{
				if (media1.MediaBin.Index < media2.MediaBin.Index)
					{
					CurrentProject.SetOverlayIcon(WELSATROIcons.kWELSATROIconSyncIndicatorBottom, media1);
					CurrentProject.SetOverlayIcon(WELSATROIcons.kWELSATROIconSyncIndicatorTop, media2);
					}
				else
					{
					CurrentProject.SetOverlayIcon(WELSATROIcons.kWELSATROIconSyncIndicatorBottom, media2);
					CurrentProject.SetOverlayIcon(WELSATROIcons.kWELSATROIconSyncIndicatorTop, media1);
					}
				CurrentProject.RaiseTimelineUpdateCompleted();
				}
			}

		void progressDoneMatching()
			{
			if (CurrentProject == null || CurrentProject == null)
				return;

			CurrentProject.ClearHighlightedMedia();
			}

		/// <summary>
		/// Handles an intermediate result during a full sync. It rebuilds groups from the text, may
		/// flag drift and cancel the run, and then resets the media the message did not mention.
		/// </summary>
		void processIntermediateHydraOutput(String sFromHydra)
			{
			PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());
			PLogUtil.PDatedLog("\n{0}\n", sFromHydra);

			// this next part doesn't look much different from the final output, but this message
			// starts off a section of hydra that should only be entered once; the rest are
			// done with the UpdateClipGroupUniverse: since this is just an update, all
			// media must be cleared of their existing clipgroups before UpdateClipGroupUniverse
			// callbacks begin to be received
			prepareForUpdate();

			// Record layout: group count, then per group a member count and a group type, then per
			// member a UUID, a start frame, an integer that is read and discarded, and a slope.
			string[] sResults = sFromHydra.Split(new char[] { HYDRA_EOL });

			int idx = 0;
			int groups = Convert.ToInt32(sResults[idx++]);

			while (groups-- > 0)
				{
				// count the group media
				int nGroupMembers = Convert.ToInt32(sResults[idx++]);
				// The type number is cast straight to WELSATROClipGroupType, unlike the final
				// output, where the type is derived from the member count.
				WELSATROClipGroupType groupType = (WELSATROClipGroupType)Convert.ToInt32(sResults[idx++]);

				// ignore solo groups
				if (0 != nGroupMembers)
					{
					IPDNClipGroup welsatroClipGroup = new WELSATROClipGroup(CurrentProject, groupType, null);
					int baseline = 0;
					while (nGroupMembers-- > 0)
						{
						string mediaGuid	= sResults[idx++];
						int startFrame	= Convert.ToInt32(sResults[idx++]);
						// Each start is shifted by the lowest start seen among earlier members of
						// the group; starts -5 then 10 give -5, since the baseline is still 0 when
						// the first is read, and then 15.
						int previousBaseline = baseline;
						if (startFrame < baseline)
							baseline = startFrame;

						startFrame -= previousBaseline;

						// Parsed only to advance idx past this field; a non-numeric value still
						// throws.
						Convert.ToInt32(sResults[idx++]);

						string slopeStr = sResults[idx++];
						double slope		= 0;
						// Slope is parsed culture-invariantly; on failure it stays 0, which also
						// disables drift handling below.
						if (!Double.TryParse(slopeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out slope))
							PLogUtil.PDatedLog("processIntermediateHydraOutput: could not convert slope to double: " + slopeStr);

						IPDNMedia welsatroMedia = m_mediaDictionary[mediaGuid];
						if (null == welsatroMedia)
						{
							PLogUtil.PDatedLog("Failed to get WELSATROMedia");
							continue;
						}
						// The frame is converted back to time at the same rate used to build the
						// input.
						welsatroMedia.Start = WELSATROMedia.TimeForFrame(startFrame, m_projectFrameRate);
						welsatroMedia.ClipGroup = welsatroClipGroup;
						welsatroMedia.WasUpdatedBySyncProgress = true;

						// update the bin drift correction if needed
						if (CurrentProject.CorrectDrift
							&& 0.0 != slope
							&& WELSATROMediaType.Audio == welsatroMedia.MediaBin.MediaType
							&& (null == welsatroMedia.MediaBin.DriftSlope || 0.0 == welsatroMedia.MediaBin.DriftSlope.Value))
							{
							// Reached only when drift correction is on, the slope is non-zero and
							// the media's audio bin has no drift slope yet. This is the drift in
							// frames across the whole clip: slope 0.0002 on a 600 s clip at 30 fps
							// gives 3.6 frames (21.6 f/hr) and triggers a restart, while slope
							// 0.0001 gives 1.8 and is only logged.
							double drift = slope * welsatroMedia.ClipDurationSeconds * m_projectFrameRate;
							PLogUtil.PDatedLog("Drift detected on {0} of {1:F} frames (slope = {2:0.000000} => {3:F} f/hr)", welsatroMedia.Name, drift, slope, slope * 3600 * m_projectFrameRate);
							if (Math.Abs(drift) >= HYDRA_DRIFT_CORRECT_MIN_TOTAL_FRAMES)
								{
								PLogUtil.PDatedLog("Will restart sync to apply drift correction on bin {0}", welsatroMedia.MediaBin.Name);
								m_driftDetected = true;
								m_driftBinIndex = welsatroMedia.MediaBin.Index;
								welsatroMedia.MediaBin.DriftSlope = slope;
								// Stores the slope on the bin and cancels the native run.
								// HydraSync then shows Drift detected, and Sync returns without
								// processing final output, handing the flag and bin index to its
								// caller.
								DotNetWrappers.HydraNativeMethods.SetHydraCancelled(1);
								}
							}
						}
					}
				}


			// Runs for every intermediate message, so a media absent from this message loses its
			// group even if an earlier message placed it.
			finalizeUpdate();
			}

		/// <summary>
		/// Final full-sync result, with the same member layout as the intermediate one but no group
		/// type field; the type follows from the member count.
		/// </summary>
		void processFinalHydraOutput(String fromHydra)
			{
			PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());
			PLogUtil.PDatedLog("\n{0}\n", fromHydra);

			prepareForUpdate();

			string[] sResults = fromHydra.Split(new char[] { HYDRA_EOL });

			int idx = 0;
			int groups = Convert.ToInt32(sResults[idx++]);

			while (groups-- > 0)
				{
				// count the group media
				int nGroupMembers = Convert.ToInt32(sResults[idx++]);
				WELSATROClipGroupType groupType;
				switch (nGroupMembers)
					{
					// A group with zero members has no member lines, so continue leaves idx at the
					// next group.
					case 0:
						// ignore solo groups
						continue;
					case 1:
						// One member means an unsynced group, and two or more a synced one.
						groupType = WELSATROClipGroupType.kClipGroupTypeUnSynced;
						break;
					default:
						groupType = WELSATROClipGroupType.kClipGroupTypeSynced;
						break;
					}

					{
					IPDNClipGroup welsatroClipGroup = new WELSATROClipGroup(CurrentProject, groupType, null);
					while (nGroupMembers-- > 0)
						{
						string mediaGuid = sResults[idx++];
						int startFrame = Convert.ToInt32(sResults[idx++]);
						Convert.ToInt32(sResults[idx++]);
						string slopeStr = sResults[idx++];
						double slope = 0;
						if (!Double.TryParse(slopeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out slope))
							PLogUtil.PDatedLog("processIntermediateHydraOutput: could not convert slope to double: " + slopeStr);

						IPDNMedia welsatroMedia = m_mediaDictionary[mediaGuid];
						if (null == welsatroMedia)
						{
							PLogUtil.PDatedLog("Failed to get WELSATROMedia");
							continue;
						}


						welsatroMedia.Start = WELSATROMedia.TimeForFrame(startFrame, m_projectFrameRate);
						welsatroMedia.ClipGroup = welsatroClipGroup;
						welsatroMedia.WasUpdatedBySyncProgress = true;
						}
					}
				}

			finalizeUpdate();
			}

		/// <summary>
		/// Writes the input to a file in the log folder, runs Hydra2Main synchronously and, on
		/// success, decodes and saves the output. It returns an empty string both for success and
		/// for cancellation, so callers check IsHydraCancelled to tell them apart, and a message
		/// otherwise; fromHydra is filled only on success.
		/// </summary>
		string HydraSync(String toHydra, out String fromHydra)
			{
			fromHydra = String.Empty;

			// write to hydra input
			string toHydraPath = PLogUtil.PLogFolder() + Path.DirectorySeparatorChar + "results_01_to_hydra.txt";
			string fromHydraPath = PLogUtil.PLogFolder() + Path.DirectorySeparatorChar + "results_02_from_hydra.txt";
			StreamWriter writer;
			try
				{
				// Failing to open either file is logged and rethrown as a plain Exception carrying
				// the path.
				writer = new StreamWriter(toHydraPath);
				}
			catch (Exception ex)
				{
				string sError = String.Format("Unable to open sync input file for writing (error={0}): {1}", ex.GetType().Name, toHydraPath);
				PLogUtil.PDatedLog(sError);
				throw new Exception("sync - " + sError);
				}

			writer.Write(toHydra);
			writer.Close();

			PLogUtil.PDatedLog("To-hydra string");
			PLogUtil.PLog("\n{0}\n", toHydra);

			// The numbered sync log path is recorded in the project's new SyncContext before the
			// engine runs.
			string syncLogPath = PLogUtil.CreateNumberedPath(PLogUtil.PLogFolder(), "sync_log_", 50, 3);
			CurrentProject.SyncContext.syncLogPath = syncLogPath;

			/*
			 * Call Hydra
			 */
			byte[] errorBuffer = new byte[1024];
			m_StatusMonitor.ProgressText = "Sync in progress";
			PLogUtil.PDatedLog("Call hydra2Main with logging to {0}", syncLogPath);
			byte[] result = new byte[g_Hydra2OutBufferSize];
			System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
			// Blocks until the engine finishes. OnProgress is called back during the run, and
			// errorBuffer receives any error text, which is trimmed and decoded as UTF-8 for the
			// log and for error returns.
			int err = HydraNativeMethods.Hydra2Main(WELSATROUtil.UTF8BytesFromString(toHydra), result, WELSATROUtil.UTF8BytesFromString(syncLogPath), new ProgressDelegate(OnProgress), IntPtr.Zero, errorBuffer);
			PLogUtil.PDatedLog("Return {0} = hydra2Main( {1} )", err, encoding.GetString(WELSATROUtil.TrimByteArray(errorBuffer)));

			// Covers both a user cancel and the self-cancel set on drift; the status text tells
			// the two apart.
			if (err == HYDRA_RESULT_CANCELLED)
				{
				m_StatusMonitor.ProgressText = m_driftDetected ? "Drift detected" : "Sync cancelled";
				return String.Empty;
				}
			else if (err == HYDRA_RESULT_EMPTY)
				{
				return "Attempt to sync with empty list of clips";
				}
			else if (err != HYDRA_RESULT_SUCCESS && err != HYDRA_RESULT_LINK_INEFFICIENCY)
				{
				return encoding.GetString(WELSATROUtil.TrimByteArray(errorBuffer));
				}

			/*
			 * Write results from hydra to output file
			 */
			try
				{
				writer = new StreamWriter(fromHydraPath);
				}
			catch (Exception ex)
				{
				string sError = String.Format("Unable to open sync output file for writing (error={0}): {1}", ex.GetType().Name, fromHydraPath);
				PLogUtil.PDatedLog(sError);
				throw new Exception("sync - " + sError);
				}

			// The result buffer is trimmed before UTF-8 decoding, so fromHydra holds only the text
			// the engine wrote.
			byte[] finalResult = WELSATROUtil.TrimByteArray(result);
			fromHydra = encoding.GetString(finalResult);
			writer.Write(fromHydra);
			writer.Close();

			PLogUtil.PDatedLog("Hydra from string");
			PLogUtil.PLog("\n\n{0}\n\n", fromHydra);

			// plant the results into the project; these files can be used to re-sync locally
			// in lieu of an XML file
			CurrentProject.SyncContext.toHydraResultContent = toHydra;
			CurrentProject.SyncContext.fromHydraResultContent = fromHydra;

			return String.Empty;
			}

		/// <summary>
		/// Sync single project (Full mode)
		/// </summary>
		public String Sync(IPDNProject project, IPDNStatusMonitor statusMonitor, out bool driftDetected, out int driftBinIndex)
			{
			// Holding the singleton lock for the whole run makes a second Sync or SyncPair wait.
			// statusMonitor is used before the project status check, so it must not be null.
			lock (m_singleton_instance)
				{
				// log the starting system time
				statusMonitor.SyncStartTime = DateTime.Now;

				// Out values start cleared so an early not-ready return reports no drift; after
				// setup the finally block overwrites them.
				driftDetected = false;
				driftBinIndex = 0;

				// check the project status
				if (project.Status != WELSATROMediaPreparationStatus.Ready)
					{
					return "Project is not ready to sync";
					}

				// log the method invocation
				PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());

				// associate a new sync context with the project for this new sync
				project.SyncContext = new SyncContext();

				// setup some hydra globals
				CurrentProject = project;

				// The positional flags differ from SyncPair's: here LevelAudio and 0 fill the
				// second and third positions.
				DotNetWrappers.HydraNativeMethods.SetHydraGlobals(
					Convert.ToInt32(CurrentProject.PreserveClipOrder),
					Convert.ToInt32(CurrentProject.LevelAudio),
					0,
					Convert.ToInt32(CurrentProject.TryReallyHard),
					1,
					Convert.ToInt32(CurrentProject.EnableMultiprocessing),
					Convert.ToInt32(CurrentProject.EnableMultiprocessing));
				// 0 disables Hydra's feature of returning the best match
				DotNetWrappers.HydraNativeMethods.SetReturnBestMatch(0);

				DotNetWrappers.HydraNativeMethods.SetGreenDay(Convert.ToInt32(CurrentProject.UseGreenDay));

				// we want to use the singleton for progress updates
				m_HydraInterfaceCurrent = this;
				m_StatusMonitor = statusMonitor;
				m_driftDetected = false;

				// enable progress
				DotNetWrappers.HydraNativeMethods.SetProgressUpdates(StartPass, StartMatching, DoneMatching, UpdateClipGroupUniverse);
				// Reset after the callbacks are installed; StartPass callbacks update it during
				// the run.
				m_currentPass = 0;

				try
					{
					// generate the hydra input
					List<IPDNMedia[]> mediaArrays = new List<IPDNMedia[]>();
					// Bins are taken in the project's MediaBins order, each as its media sorted by
					// clip-group start, so the bin position in each flag follows that order.
					foreach (IPDNMediaBin mediaBin in CurrentProject.MediaBins)
						{
						IPDNMedia[] mediaArray = mediaBin.MediaSetSortedByStartUsingClipGroups.ToArray();
						mediaArrays.Add(mediaArray);
						}

					String toHydra = getHydraInput(mediaArrays, null);

					// run hydra2Main
					String fromHydra;
					String error = HydraSync(toHydra, out fromHydra);

					// don't process results if error occurred
					if (error != String.Empty)
						{
						return error;
						}

					// don't process results if cancelled
					if (DotNetWrappers.HydraNativeMethods.IsHydraCancelled())
						{
						// A cancelled run, including one cancelled for drift, returns no error and
						// leaves the project as the last intermediate update left it.
						return String.Empty;
						}

					// final processing of sync output
					lock (CurrentProject)
						{
						processFinalHydraOutput(fromHydra);
						}

					}
				finally
					{
					// cleanup
					CurrentProject.ClearHighlightedMedia();
					// Runs on every path after setup, including exceptions, so later callbacks
					// find no current instance or monitor; drift results are copied out here so
					// they reach the caller even when an exception is raised.
					m_mediaDictionary = null;
					m_HydraInterfaceCurrent = null;
					m_StatusMonitor = null;
					driftDetected = m_driftDetected;
					driftBinIndex = m_driftBinIndex;
					}
				}

			return String.Empty;
			}


		/// <summary>
		/// Pair sync
		/// </summary>
		public Boolean SyncPair(IPDNProject project, IPDNStatusMonitor statusMonitor, IPDNMedia media1, IPDNMedia media2, out String errorMsg, bool snap)
			{
			// These checks happen before the lock is taken; the two media must be in different
			// bins.
			errorMsg = null;

			// check the project status
			if (project.Status != WELSATROMediaPreparationStatus.Ready)
				{
				errorMsg = "Project is not ready to sync";
				return false;
				}

			if (media1.MediaBin == media2.MediaBin)
				{
				errorMsg = "Pair of clips must be in different bins";
				return false;
				}

			lock (m_singleton_instance)
				{
				// log the method invocation
				PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());

				// associate a new sync context with the project for this new sync
				project.SyncContext = new SyncContext();

				// setup some hydra globals
				CurrentProject = project;

				// Unlike Sync, the second flag is fixed at 1 and the third follows snap, and
				// best-match return is switched on.
				DotNetWrappers.HydraNativeMethods.SetHydraGlobals(
					Convert.ToInt32(CurrentProject.PreserveClipOrder),
					1,
					snap ? 1 : 0,
					Convert.ToInt32(CurrentProject.TryReallyHard),
					1,
					Convert.ToInt32(CurrentProject.EnableMultiprocessing),
					Convert.ToInt32(CurrentProject.EnableMultiprocessing));
				// 1 enables Hydra's feature of returning the best match
				DotNetWrappers.HydraNativeMethods.SetReturnBestMatch(1);

				DotNetWrappers.HydraNativeMethods.SetGreenDay(Convert.ToInt32(CurrentProject.UseGreenDay));

				m_driftDetected = false;

				// generate the hydra input
				List<IPDNMedia[]> mediaArrays = new List<IPDNMedia[]>();
				// Each media forms its own one-element bin, so their flags carry positions 0 and 1
				// in this order.
				mediaArrays.Add(new IPDNMedia[] { media1 });
				mediaArrays.Add(new IPDNMedia[] { media2 });

				if (snap)
					{
					// if searching to snap, compute the center of the region of interaction between
					// the two media

					CMTimeRange intersection = CMTimeRange.CMTimeRangeGetIntersection(media1.TimeRangeUsingClipGroup, media2.TimeRangeUsingClipGroup);
					// With snap, clips whose group-adjusted time ranges do not overlap end the
					// pair sync with false before the engine is called, and errorMsg is then still
					// null.
					if (0 == intersection.duration.value)
						return false;

					CMTime halfDur = new CMTime(intersection.duration.value / 2, intersection.duration.timescale);
					CMTime dot = CMTime.CMTimeAdd(intersection.start, halfDur);
					}

				// from here on guard against any instability with finally processing to cleanup before exiting
				try
					{
					// we want to use the singleton for progress updates
					m_HydraInterfaceCurrent = this;
					// The intermediate-update callback is passed as null, so pair syncs only apply
					// the final result.
					m_StatusMonitor = statusMonitor;

					// enable progress
					DotNetWrappers.HydraNativeMethods.SetProgressUpdates(StartPass, StartMatching, DoneMatching, null);

					String toHydra = getHydraInput(mediaArrays, null);

					// run Hydra to obtain the sync result
					String fromHydra;
					errorMsg = HydraSync(toHydra, out fromHydra);

					if (errorMsg != String.Empty)
						{
						return false;
						}

					// a cancelled sync has no result to process
					if (DotNetWrappers.HydraNativeMethods.IsHydraCancelled())
						{
						return false;
						}

					bool success;
					lock (CurrentProject)
						{
						// Results are applied under the project lock, as in Sync.
						success = ProcessSyncPairHydraOutput(fromHydra, media1, media2);
						}

					if (!success)
						{
						return false;
						}

					}
				finally
					{
					// cleanup
					CurrentProject.ClearHighlightedMedia();
					m_mediaDictionary = null;
					m_HydraInterfaceCurrent = null;
					m_StatusMonitor = null;
					}
				}

			return true;
			}

		/// <summary>
		/// Expects exactly one group with exactly two members. Any other shape, or a UUID that maps
		/// to neither given media, returns false before any media is changed.
		/// </summary>
		private Boolean ProcessSyncPairHydraOutput(String fromHydra, IPDNMedia media1, IPDNMedia media2)
			{
			PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());
			PLogUtil.PDatedLog("\n" + fromHydra);

			string[] sResults = fromHydra.Split(new char[] { HYDRA_EOL });

			int idx = 0;
			int groups = Convert.ToInt32(sResults[idx++]);
			if (groups != 1)
				{
				return false;
				}

			int members = Convert.ToInt32(sResults[idx++]);
			if (members != 2)
				{
				return false;
				}

			// this is all we need from the sync result at this point:
			// the start frame of the two media with respect to the clip group
			CMTime startFrame1 = CMTime.kCMTimeZero;
			CMTime startFrame2 = CMTime.kCMTimeZero;
			while (members-- > 0)
				{
				String mediaGuid = sResults[idx++];
				IPDNMedia media = m_mediaDictionary[mediaGuid];
				if (null == media)
					{
					PLogUtil.PDatedLog("ProcessSyncPairHydraOutput: Failed to find media");
					return false;
					}

				int startFrame = Convert.ToInt32(sResults[idx++]);
				// Skips the two remaining fields of the member record: the discarded integer and
				// the slope.
				idx++;
				idx++;

				CMTime startTime = WELSATROMedia.TimeForFrame(startFrame, m_projectFrameRate);

				if (media == media1)
					{
					startFrame1 = startTime;
					}
				else if (media == media2)
					{
					startFrame2 = startTime;
					}
				else
					{
					PLogUtil.PDatedLog("ProcessSyncPairHydraOutput: guid does not match media");
					return false;
					}
				}

			// merge clip groups
			if (media1.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced &&
					media2.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced)
				{
				// both belong to synced clipgroups; merge them into one
				CMTime media1clipOffset = CMTime.CMTimeSubtract(startFrame1, media1.Start);
				// Each offset is the result start minus the current start, and the merge receives
				// their difference; media1 at 10 s with result 2 s gives -8, media2 at 50 s with
				// result 5 s gives -45, so MergeClipGroup gets -37 s.
				CMTime media2clipOffset = CMTime.CMTimeSubtract(startFrame2, media2.Start);
				media1.ClipGroup.MergeClipGroup(media2.ClipGroup, CMTime.CMTimeSubtract(media2clipOffset, media1clipOffset));
				}
			else if (media1.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced)
				{
				// media1 belongs to a synced clipgroup; add media2 to that clipgroup
				media2.Start = CMTime.CMTimeAdd(media1.Start, CMTime.CMTimeSubtract(startFrame2, startFrame1));
				// Above, media2 is placed at media1's start plus the separation found by the
				// engine; media1 at 10 s with results 2 s and 5 s puts media2 at 13 s.
				media2.ClipGroup = media1.ClipGroup;
				}
			else if (media2.ClipGroup.ClipGroupType == WELSATROClipGroupType.kClipGroupTypeSynced)
				{
				// media2 belongs to a synced clipgroup; add media1 to that clipgroup
				media1.Start = CMTime.CMTimeAdd(media2.Start, CMTime.CMTimeSubtract(startFrame1, startFrame2));
				media1.ClipGroup = media2.ClipGroup;
				}
			else
				{
				// neither media belongs to a synced clipgroup; create new group
				WELSATROClipGroup newGroup = new WELSATROClipGroup(CurrentProject, WELSATROClipGroupType.kClipGroupTypeSynced, null);
				// With no synced group on either side, both media take the result starts directly
				// in a fresh synced group.
				media1.Start = startFrame1;
				media2.Start = startFrame2;
				media1.ClipGroup = newGroup;
				media2.ClipGroup = newGroup;
				}

			// remove empty clip groups
			CurrentProject.RemoveEmptyClipGroups();

			// this will make sure Start times are synced up with adjustments to disk
			CurrentProject.RefreshTimelineLayout();

			return true;
			}

		/// <summary>
		/// Rebuilds the input text for a project outside a sync. Bins are ordered by Index here,
		/// unlike in Sync. CurrentProject, the frame-rate fields and m_mediaDictionary are
		/// overwritten without taking the singleton lock.
		/// </summary>
		public string generateResults_01_to_hydra(IPDNProject project)
			{
			CurrentProject = project;
			IEnumerable<IPDNMediaBin> sortedMediaBins = CurrentProject.MediaBins.OrderBy(mediaBin => mediaBin.Index);
			List<IPDNMedia[]> mediaArrays = new List<IPDNMedia[]>();
			foreach (IPDNMediaBin mediaBin in sortedMediaBins)
				{
				IPDNMedia[] mediaArray = mediaBin.MediaSetSortedByStartUsingClipGroups.ToArray();
				mediaArrays.Add(mediaArray);
				}

			return getHydraInput(mediaArrays, null);
			}

		/// <summary>
		/// Produces result-format text from the project's current groups. It writes the group
		/// count, then per group the member count, and per member the UUID (followed by " 0" when
		/// addClipIndex is set), start frame, end frame and 0, with frames relative to the group
		/// start.
		/// </summary>
		public static string generateResults_02_from_hydra(IPDNProject project, bool addClipIndex)
			{
			PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());
			int iHydraClipGroups = project.ClipGroups.Count;
			String fromHydra = iHydraClipGroups.ToString();
			fromHydra += "\n";
			foreach (IPDNClipGroup clipGroup in project.ClipGroupsSortedByTimeline)
				{
				int iClipGroupMembers = clipGroup.MediaSet.Count;
				fromHydra += iClipGroupMembers.ToString();
				fromHydra += '\n';
				foreach (IPDNMedia media in clipGroup.MediaSet)
					{
					fromHydra += media.UUID;
					if (addClipIndex)
						{
						fromHydra += " 0";
						}
					fromHydra += '\n';

					CMTime startFrame = CMTime.CMTimeSubtract(media.StartUsingClipGroup, clipGroup.Start);
					CMTime endFrame = CMTime.CMTimeSubtract(media.EndUsingClipGroup, clipGroup.Start);

					// Don't round down, because the Hydra solution (start-end) will round down
					// to produce the same value.

					// allow rounding down for end, what it does for consistency and works in Adobe, for some reason
					int startFrameIndex = Convert.ToInt32(Math.Round(project.FrameRate * startFrame.value / startFrame.timescale));
					int endFrameIndex = (int)(0.5 + project.FrameRate * endFrame.value / endFrame.timescale);

					fromHydra += startFrameIndex.ToString();
					fromHydra += '\n';
					fromHydra += endFrameIndex.ToString();
					fromHydra += '\n';
					fromHydra += "0";
					fromHydra += '\n';
					}
				}

			return fromHydra;
			}

		/// <summary>
		/// Alternative result text with, per member, the UUID, media path, 0, bin Index, start
		/// relative to the group in milliseconds, and 0; no end or frame values are written.
		/// </summary>
		public static string generateResults_02_from_hydra_vegas(IPDNProject project, bool addClipIndex)
			{
			PLogUtil.PLogMethodInvocation(System.Reflection.MethodBase.GetCurrentMethod());
			int iHydraClipGroups = project.ClipGroups.Count;
			String fromHydra = iHydraClipGroups.ToString();
			fromHydra += "\n";
			foreach (IPDNClipGroup clipGroup in project.ClipGroupsSortedByTimeline)
				{
				int iClipGroupMembers = clipGroup.MediaSet.Count;
				fromHydra += iClipGroupMembers.ToString();
				// en-US formatting keeps a period as the decimal separator whatever the current
				// culture; a start of 1.5 s writes 1500, and 1.2345 s writes 1234.5.
				CultureInfo culture = new CultureInfo("en-US");
				fromHydra += '\n';
				foreach (IPDNMedia media in clipGroup.MediaSet)
					{
					fromHydra += media.UUID;
					fromHydra += '\n';
					fromHydra += media.FirstDriftCorrectedOrPrimaryPath;
					fromHydra += '\n';
					fromHydra += "0";
					fromHydra += '\n';

					fromHydra += media.MediaBin.Index;
					fromHydra += '\n';

					CMTime startFrame = CMTime.CMTimeSubtract(media.StartUsingClipGroup, clipGroup.Start);
					CMTime endFrame = CMTime.CMTimeSubtract(media.EndUsingClipGroup, clipGroup.Start);

					double startSeconds = CMTime.CMTimeGetSeconds(startFrame);
					startSeconds = startSeconds * 1000;
					fromHydra += startSeconds.ToString(culture);
					fromHydra += '\n';

					fromHydra += "0";
					fromHydra += '\n';
					}
				}

			return fromHydra;
			}
		}
	}
