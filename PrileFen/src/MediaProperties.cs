/*
 * Answers questions about one media file, such as duration, frame size, audio layout, timebase and
 * timecode. It asks an FFmpeg-backed reader first and a MediaInfo-backed reader second; for .r3d
 * files it asks the native R3D library last, except for duration and timebase, where that library
 * is the only source. openFile records the path and flags and opens the FFmpeg reader at once, so
 * a file FFmpeg cannot open makes openFile throw. The MediaInfo reader is created only when a
 * query first falls through to it, and both readers are cached in fields and reused by later
 * queries. Each query writes into its ref argument, returns whether a provider answered, and logs
 * through LogProperty which one did or that none did.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using PrileFen.DotNetWrappers;
using DorteNia;

namespace PrileFen
{
	/// <summary>
	/// Description of MediaProperties.
	/// 
	/// Responsible for querying various properties from the underlying media file.
	/// 
	/// Sources of info:
	///  1. FFMpeg
	///  2. MediaInfo
	///  3. R3D Library (from Red): used for duration, timebase and
	///     as a failsafe for R3D files
	///  
	/// </summary>
	public class MediaProperties : IDisposable
	{
		/// <summary>
		/// Set once by Dispose(true) so that a second Dispose does not call Close again.
		/// </summary>
		private bool m_bDisposed;
		/// <summary>
		/// Lazily created by MediaInfo() on the first query that falls through to it; Close closes
		/// it and resets it to null.
		/// </summary>
		private MediaInfoProperties            m_mediaInfo;
		/// <summary>
		/// Cached FFmpeg reader; created and opened by FFmpeg(), which leaves it null if opening
		/// fails.
		/// </summary>
		private MediaPropertiesFFMPeg m_FFMPeg;
		/// <summary>
		/// Path given to openFile; every query and both lazy readers depend on it being set first.
		/// </summary>
		private string                   m_sPath;
		/// <summary>
		/// Passed through to the FFmpeg reader when it opens the file; not used elsewhere here.
		/// </summary>
		private bool              m_bIsWav;
		/// <summary>
		/// Caller-supplied AAF flag. Together with m_isMXF it decides whether FFmpeg's duration and
		/// timebases are discarded in favour of MediaInfo's.
		/// </summary>
		private bool              m_isAAF;
		/// <summary>
		/// True when the path's extension is ".mxf" in any letter case, as computed in openFile.
		/// </summary>
		private bool              m_isMXF;
		
		
		//Red's R3D library
		[DllImport("R3DLibrary.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern int R3DDuratonGet([MarshalAs(UnmanagedType.LPStr)] string szR3DPath, 
		                                 out ulong                   lDuration, 
		                                       out ulong		  lTimebaseNumerator, 
		                                 out ulong          plTimebaseDenominator);
		
		
		#region IDisposable implementation

		/// <summary>
		/// Only the bDisposing branch does any work, so a call with false releases nothing. The
		/// flag is set before Close so that repeated Dispose calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
			if (!m_bDisposed)
			{
				if (bDisposing)
				{
					// Free other resources owned by our components here
					m_bDisposed = true;
					Close();
				}               
			}
		}

		/// <summary>
		/// Standard dispose pattern: releases the readers and tells the runtime not to run a
		/// finalizer for this object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);        
		}

		#endregion
		
		
		#region Helper methods
		
		/// <summary>
		/// Returns the cached FFmpeg reader, or builds and opens one on first use. It throws if no
		/// path has been set or if openFile on the reader reports failure. On failure the field is
		/// reset to null, so the next call tries to open the file again instead of reusing a
		/// half-opened reader.
		/// </summary>
		private MediaPropertiesFFMPeg FFmpeg()
		{
			if (m_FFMPeg != null)
				return m_FFMPeg;

			if (m_sPath == null)
				throw new Exception("Unable to read properties from media file " + m_sPath);

			m_FFMPeg = new MediaPropertiesFFMPeg();
			if (m_FFMPeg.openFile(m_sPath,
			                      m_bIsWav))
				return m_FFMPeg;
						
			m_FFMPeg = null;
			throw new Exception("Unable to read properties from media file " + m_sPath);
		}

		/// <summary>
		/// Returns the cached MediaInfo reader, or constructs and opens one for m_sPath on first
		/// use. Unlike FFmpeg(), it does not check the result of Open, so it hands back the reader
		/// even if opening found nothing usable.
		/// </summary>
		private MediaInfoProperties MediaInfo()
		{
			if (m_mediaInfo != null)
				return m_mediaInfo;

			if (m_sPath == null)
				throw new Exception("Unable to read properties from media file " + m_sPath);
			
			m_mediaInfo = new MediaInfoProperties(m_sPath);
			m_mediaInfo.Open();

			
			return m_mediaInfo;
		}
		
		/// <summary>
		/// Names the source of a value for logging. Default marks the case where no provider
		/// answered and the value is whatever the ref argument held afterwards.
		/// </summary>
		private enum MediaInfoProviders
		{
			Default,
			FFmpeg,
			MediaInfo,
		}
		
		/// <summary>
		/// Writes one dated log line per query. propertyName comes from the caller's method name
		/// via reflection. Example: a successful FFmpeg width query on clip.mov logs
		/// "MediaProperties clip.mov: Width (by FFmpeg) = 1920". The Default format skips
		/// placeholder {2}, so the provider name is passed but not printed.
		/// </summary>
		private void LogProperty(MediaInfoProviders provider, string propertyName, string propertyValue)
		{
			if (MediaInfoProviders.Default == provider)
			{
				PLogUtil.PDatedLog("MediaProperties {0}: Failed to get {1}. Default = {3}", 
				                   Path.GetFileName(m_sPath), 
				                   propertyName,
				                   provider.ToString(),
				                   propertyValue);
			}
			else
			{
				PLogUtil.PDatedLog("MediaProperties {0}: {1} (by {2}) = {3}", 
				                   Path.GetFileName(m_sPath), 
				                   propertyName,
				                   provider.ToString(),
				                   propertyValue);
			}
		}
		
		#endregion
		
		
		#region Public methods
		
		public MediaProperties()
		{
			m_bDisposed = false;
		}
		
		

		/// <summary>
		/// Must be called before any query, because every query reads m_sPath. The path must be
		/// non-null: Path.GetExtension returns null for a null path, so ToLower would throw before
		/// FFmpeg() is reached. Opening FFmpeg here makes this method throw when FFmpeg cannot read
		/// the file. MediaInfo is left unopened.
		/// </summary>
		public void openFile(string sPath, bool bIsWav, bool isAAF)
		{
		    m_isAAF = isAAF;
			m_sPath = sPath;
			// Case-insensitive extension test: "clip.MXF" gives ".mxf" after ToLower, so m_isMXF
			// becomes true.
			m_isMXF = 0 == Path.GetExtension(m_sPath).ToLower().CompareTo(".mxf");
			m_bIsWav = bIsWav;
			FFmpeg();
		}

		/// <summary>
		/// Acts only when the MediaInfo reader has been opened. In that case it closes that reader
		/// and drops both cached readers; m_sPath is kept, so a later query would lazily create new
		/// readers for the same file.
		/// </summary>
		public void Close()
		{
			if (m_mediaInfo != null)
			{
				m_mediaInfo.Close();
				m_mediaInfo = null;
				m_FFMPeg = null;
			}
		}
		
		//============================================================================
		#region States queries
		
		public bool Duration(ref long _value)
		{			
			// Extension test done inline here; it gives the same result as IsR3D.
			string extension = Path.GetExtension(m_sPath).ToLower();
			
            if (extension == ".r3d")
			{
				#region R3D
				{
					ulong lDuration;
					ulong lTimebaseNumerator;
					ulong lTimebaseDenominator;
					// The native call reports success with 0. Only the raw duration is returned;
					// its two timebase outputs are ignored here. If the call fails, the method
					// falls straight to the Default log and returns false without trying FFmpeg or
					// MediaInfo.
					if (0 == R3DDuratonGet(m_sPath, 
					                       out lDuration, 
					                       out lTimebaseNumerator,
					                       out lTimebaseDenominator))
					{
						_value = (long)lDuration;
						return true;
					}
				}
				#endregion
            }
			else
			{
				#region MediaInfo and FFmpeg
				// An FFmpeg answer of zero or less is treated as no answer and MediaInfo is tried
				// next. FFmpeg may already have written into _value, and MediaInfo then receives
				// that value through the ref.
				if (FFmpeg().Duration(ref _value) && 0 < _value)
				{
					// Accepts FFmpeg's value unless the file is both flagged AAF and has an .mxf
					// extension. For example, AAF plus clip.mxf skips this return and asks
					// MediaInfo, while AAF plus clip.mov accepts FFmpeg.
					if (! m_isAAF || ! m_isMXF)
					{
						LogProperty(MediaInfoProviders.FFmpeg, 
						            System.Reflection.MethodBase.GetCurrentMethod().Name, 
						            _value.ToString());
						return true;
					}
				}
				
				if (MediaInfo().Duration(ref _value))
				{
					LogProperty(MediaInfoProviders.MediaInfo, 
					            System.Reflection.MethodBase.GetCurrentMethod().Name, 
					            _value.ToString());
					return true;
				}
			}
			#endregion
			
			// Reached when no source answered. _value may still hold whatever a provider wrote
			// before failing, and that is what gets logged.
			LogProperty(MediaInfoProviders.Default, 
			            System.Reflection.MethodBase.GetCurrentMethod().Name, 
			            _value.ToString());
			return false;
		}

		public bool Width(ref long _value)
		{
 
		    // Provider order for width: FFmpeg, then MediaInfo, then the R3D library for .r3d
		    // files.
		    if (FFmpeg().Width(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().Width(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
            {
                float fltWidth = 0;
                float fltHeight = 0;
                // The R3D library returns the frame size as floats. The cast to long truncates any
                // fraction, so 1920.0 becomes 1920. This branch returns without writing a log
                // line.
                int n32Result = R3DManaged.R3DManaged.R3DFrameSizeGet_Managed(m_sPath, ref fltWidth, ref fltHeight);
                if (0 == n32Result)
                {
                    _value = (long)fltWidth;
                    return true;
                }
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool Height(ref long _value)
		{
            // Same provider order as Width; the R3D branch returns the truncated float height and
            // does not log.
            if (FFmpeg().Height(ref _value))
            {
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().Height(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
            {
                float fltWidth = 0, fltHeight = 0;
                int n32Result = R3DManaged.R3DManaged.R3DFrameSizeGet_Managed(m_sPath, ref fltWidth, ref fltHeight);
                if (0 == n32Result)
                {
                    _value = (long)fltHeight;
                    return true;
                }
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
			return false;
		}

		public bool FieldDominance(ref int _value)
		{
            // FFmpeg then MediaInfo only; there is no R3D fallback for field dominance.
            if (FFmpeg().FieldDominance(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().FieldDominance(ref _value))
			{
	            LogProperty(MediaInfoProviders.MediaInfo,
	                        System.Reflection.MethodBase.GetCurrentMethod().Name,
	                        _value.ToString());
	            return true;
            }
			
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool AudioSampleRate(ref int _value)
		{
            // FFmpeg, then MediaInfo, then an R3D clip-parameter lookup for .r3d files.
            if (FFmpeg().AudioSampleRate(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().AudioSampleRate(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
            {
                float fltFrameRate = 0;
                int n32FrameRate = 0;
                float fltMaxVideoLength = 0;
                int n32BitsPerSample = 0;
                int n32AudiosPerSegment = 0;
                // One native call fills all five clip parameters. A return of 0 means success, and
                // -1 in an individual field is treated as "not available".
                int n32Result = R3DManaged.R3DManaged.R3DClipParametersGet_Managed(m_sPath,
                                                                                  ref fltFrameRate,
                                                                                  ref n32FrameRate,
                                                                                  ref fltMaxVideoLength,
                                                                                  ref n32BitsPerSample,
                                                                                  ref n32AudiosPerSegment);
                if (0 == n32Result &&
                    -1 != fltMaxVideoLength)
                {
                    _value = (int)fltMaxVideoLength;
                    return true;
                }
            }
            
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool AudioSampleDepth(ref int _value)
		{
            // FFmpeg, then MediaInfo, then the R3D clip parameters for .r3d files.
            if (FFmpeg().AudioSampleDepth(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().AudioSampleDepth(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                
                return true;
            }
            else if (IsR3D)
            {
                float fltFrameRate = 0;
                int n32FrameRate = 0;
                float fltMaxVideoLength = 0;
                int n32BitsPerSample = 0;
                int n32AudiosPerSegment = 0;
                int n32Result = R3DManaged.R3DManaged.R3DClipParametersGet_Managed(m_sPath,
                                                                                  ref fltFrameRate,
                                                                                  ref n32FrameRate,
                                                                                  ref fltMaxVideoLength,
                                                                                  ref n32BitsPerSample,
                                                                                  ref n32AudiosPerSegment);
                // Requires both a successful call and a bits-per-sample value other than -1;
                // otherwise the method falls through to the failure log.
                if (0 == n32Result &&
                    -1 != n32BitsPerSample)
                {
                    _value = n32BitsPerSample;
                    return true;
                }
            }
			
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;

		}

		public bool ChannelCount(ref int _value)
		{
            // FFmpeg, then MediaInfo, then an R3D clip-parameter lookup for .r3d files.
            if (FFmpeg().ChannelCount(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().ChannelCount(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
            {
                float fltFrameRate = 0;
                int n32FrameRate = 0;
                float fltMaxVideoLength = 0;
                int n32BitsPerSample = 0;
                int n32AudiosPerSegment = 0;
                int n32Result = R3DManaged.R3DManaged.R3DClipParametersGet_Managed(m_sPath,
                                                                                  ref fltFrameRate,
                                                                                  ref n32FrameRate,
                                                                                  ref fltMaxVideoLength,
                                                                                  ref n32BitsPerSample,
                                                                                  ref n32AudiosPerSegment);
                if (0 == n32Result &&
                    -1 != n32FrameRate)
                {
                    _value = n32FrameRate;
                    return true;
                }
            }
			
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;

		}

		public bool AudioTrackCount(ref int _value)
		{
            // FFmpeg, then MediaInfo, then an R3D clip-parameter lookup for .r3d files.
            if (FFmpeg().AudioTrackCount(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().AudioTrackCount(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                 return true;
            }
            else if (IsR3D)
            {
                float fltFrameRate = 0;
                int n32FrameRate = 0;
                float fltMaxVideoLength = 0;
                int n32BitsPerSample = 0;
                int n32AudiosPerSegment = 0;
                int n32Result = R3DManaged.R3DManaged.R3DClipParametersGet_Managed(m_sPath,
                                                                                  ref fltFrameRate,
                                                                                  ref n32FrameRate,
                                                                                  ref fltMaxVideoLength,
                                                                                  ref n32BitsPerSample,
                                                                                  ref n32AudiosPerSegment);
                // The per-segment audio count is accepted only when the native call returns 0 and
                // the field is not -1.
                if (0 == n32Result &&
                    -1 != n32AudiosPerSegment)
                {
                    _value = n32AudiosPerSegment;
                    return true;
                }
            }
			
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
			return false;

		}

		public bool AudioTracks(ref int[] _value)
		{
            // FFmpeg receives the array itself rather than the reference. It can only fill
            // elements of an array the caller already supplied, while MediaInfo, given the ref,
            // can replace the array. On success the log shows the array's type name, not its
            // contents.
            if (FFmpeg().AudioTracks(_value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
		    else if (MediaInfo().AudioTracks(ref _value))
            {
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
		        return true;
            }

            // Convert.ToString turns a null array into an empty string, so this failure log does
            // not throw when _value is null.
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        Convert.ToString(_value));
            return false;
		}

		public bool Anamorphic(ref bool _value)
		{
            // FFmpeg then MediaInfo only; no R3D fallback for the anamorphic flag.
            if (FFmpeg().Anamorphic(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().Anamorphic(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;

		}

		public bool PixelAspectRatio(ref double _value)
		{
            // FFmpeg, then MediaInfo, then an R3D clip-parameter lookup for .r3d files.
            if (FFmpeg().PixelAspectRatio(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().PixelAspectRatio(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
            {
                float fltFrameRate = 0;
                int n32FrameRate = 0;
                float fltMaxVideoLength = 0;
                int n32BitsPerSample = 0;
                int n32AudiosPerSegment = 0;
                int n32Result = R3DManaged.R3DManaged.R3DClipParametersGet_Managed(m_sPath,
                                                                                  ref fltFrameRate,
                                                                                  ref n32FrameRate,
                                                                                  ref fltMaxVideoLength,
                                                                                  ref n32BitsPerSample,
                                                                                  ref n32AudiosPerSegment);
                if (0 == n32Result &&
                    -1 != fltFrameRate)
                {
                    _value = fltFrameRate;
                    return true;
                }
            }
			
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;

		}

		public bool AudioLayout(ref int _value)
		{
            // FFmpeg then MediaInfo only; the meaning of the returned int is defined by those
            // readers.
            if (FFmpeg().AudioLayout(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().AudioLayout(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;

		}

		public bool TimeCode(ref string _value)
		{
            // FFmpeg, then MediaInfo, then the R3D library for .r3d files.
            if (FFmpeg().TimeCode(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().TimeCode(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (IsR3D)
			{
				// A null result from the R3D library counts as failure. A non-null timecode is
				// returned without a log line.
				string sTimecode = R3DManaged.R3DManaged.R3DTimeCodeGet_Managed(m_sPath);
				if (sTimecode != null)
				{
					_value = sTimecode;
					return true;
				}
			}
			
            // A fixed "null" is logged here instead of _value, so a null reference cannot be
            // dereferenced on this path.
            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        "null");

            return false;
		}

		public bool Format(ref string _value)
		{
            // FFmpeg then MediaInfo only; the failure log below checks for null because a string
            // ref may still be null when neither provider answers.
            if (FFmpeg().Format(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().Format(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value == null ? "null" : _value.ToString());
            return false;
		}

		public bool AudioDuration(ref long _value)
		{
            // FFmpeg then MediaInfo only. Unlike Duration, a zero FFmpeg answer is accepted, and
            // the AAF/MXF rule does not apply.
            if (FFmpeg().AudioDuration(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().AudioDuration(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool MediaType(ref int _value)
		{
            // FFmpeg then MediaInfo only; the meaning of the returned int is defined by those
            // readers.
            if (FFmpeg().MediaType(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }
            else if (MediaInfo().MediaType(ref _value))
			{
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool Timebase(ref double _value)
		{
			#region R3D
			// For .r3d files only the native library is asked, and the timebase is the ratio of
			// its two outputs. Example: 24000 / 1001 gives about 23.976. This is double division,
			// so a zero denominator yields Infinity, or NaN for 0/0, rather than an exception.
			if (IsR3D)
			{
				ulong lDuration;
				ulong lTimebaseNumerator;
				ulong lTimebaseDenominator;
				if (0 == R3DDuratonGet(m_sPath, 
				                       out lDuration, 
				                       out lTimebaseNumerator,
				                       out lTimebaseDenominator))
				{
					_value = (double)lTimebaseNumerator/(double)lTimebaseDenominator;
					return true;
				}
			}
			#endregion
			else
			{
				#region MediaInfo and FFmpeg
				// Same rules as Duration: a non-positive FFmpeg timebase is ignored, and
				// AAF-flagged .mxf files always defer to MediaInfo.
				if (FFmpeg().Timebase(ref _value) && 0 < _value)
				{
					if (! m_isAAF || ! m_isMXF)
					{
						LogProperty(MediaInfoProviders.FFmpeg, 
						            System.Reflection.MethodBase.GetCurrentMethod().Name, 
						            _value.ToString());
						return true;
					}
				}
				if (MediaInfo().Timebase(ref _value))
				{
					LogProperty(MediaInfoProviders.MediaInfo, 
					            System.Reflection.MethodBase.GetCurrentMethod().Name, 
					            _value.ToString());
					return true;
				}
			}
			#endregion
			
			LogProperty(MediaInfoProviders.Default, 
			            System.Reflection.MethodBase.GetCurrentMethod().Name, 
			            _value.ToString());
			return false;
		}
		
		public bool AudioTimebase(ref double _value)
		{
			// Video-independent counterpart of Timebase with no R3D branch. A non-positive FFmpeg
			// answer, or an AAF-flagged .mxf file, sends the query to MediaInfo.
			if (FFmpeg().AudioTimebase(ref _value) && 0 < _value)
			{
                if (!m_isAAF || !m_isMXF)
                {
                    LogProperty(MediaInfoProviders.FFmpeg,
                                System.Reflection.MethodBase.GetCurrentMethod().Name,
                                _value.ToString());
                    return true;
                }
            }

            if (MediaInfo().AudioTimebase(ref _value))
            {
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool FrameRate(ref double _value)
		{
			// Unlike Timebase, FFmpeg and MediaInfo are asked first even for .r3d files; the R3D
			// ratio is only a last resort and is returned without logging.
			if (FFmpeg().FrameRate(ref _value))
			{
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

            if (MediaInfo().FrameRate(ref _value))
            {
                LogProperty(MediaInfoProviders.MediaInfo,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
                return true;
            }

			if (IsR3D)
			{
				ulong lDuration;
				ulong lTimebaseNumerator;
				ulong lTimebaseDenominator;
				if (0 == R3DDuratonGet(m_sPath, 
				                       out lDuration, 
				                       out lTimebaseNumerator,
				                       out lTimebaseDenominator))
				{
					_value = (double)lTimebaseNumerator/(double)lTimebaseDenominator;
					return true;
				}
			}

            LogProperty(MediaInfoProviders.Default,
                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                        _value.ToString());
            return false;
		}

		public bool Profile(ref int _value)
		{
            // FFmpeg only, with no fallback; the result is logged either way and returned
            // unchanged.
            bool bRet = FFmpeg().Profile(ref _value);

            if (bRet)
            {
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
            else
            {
                LogProperty(MediaInfoProviders.Default,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
			return bRet;
					
		}

		/// <summary>
		/// Reads FFmpeg only. Reading the property throws if FFmpeg cannot open the file.
		/// </summary>
		public bool IsAVC_Intra
		{
			get {
				return FFmpeg().IsAVC_Intra();
			}
		}

		/// <summary>
		/// Identifies the recorder by substring match on MediaInfo's producer field. The match is
		/// case-sensitive, so only "H4n" and "H4N" count and "h4n" does not. A null producer gives
		/// false. Reading this property creates the MediaInfo reader if it does not exist yet.
		/// </summary>
		public bool IsH4n
		{
            get
            {
                string content = MediaInfo().Producer();

                if (content == null)
                    return false;

                return content.Contains("H4n") || content.Contains("H4N");
			}
		}

		/// <summary>
		/// Decided from the file extension alone, in any letter case, without inspecting file
		/// contents; a ".R3D" path counts.
		/// </summary>
		public bool IsR3D
		{
			get {
				return Path.GetExtension(m_sPath).ToLower() == ".r3d";
			}
		}

		public bool AudioCodecID(ref int _value)
		{
            // FFmpeg only, with no fallback; the result is logged either way.
            bool bRet = FFmpeg().AudioCodecID(ref _value);

            if (bRet)
            {
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
            else
            {
                LogProperty(MediaInfoProviders.Default,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
			return bRet;			
		}

		public bool VideoCodecID(ref int _value)
		{
            // FFmpeg only, with no fallback; the result is logged either way.
            bool bRet = FFmpeg().VideoCodecID(ref _value);

            if (bRet)
            {
                LogProperty(MediaInfoProviders.FFmpeg,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
            else
            {
                LogProperty(MediaInfoProviders.Default,
                            System.Reflection.MethodBase.GetCurrentMethod().Name,
                            _value.ToString());
            }
            return bRet;
		}
		
		/// <summary>
		/// Falls back to MediaInfo when FFmpeg returns null or an empty string. The result may
		/// still be null or empty if MediaInfo has no date either, and nothing is logged on this
		/// path.
		/// </summary>
		public string MediaCreationDate()
		{
			//use FFmpeg 1st
			string newValue = FFmpeg().MediaCreationDate();
			if (newValue == null || newValue == "")
				newValue = MediaInfo().MediaCreationDate();

			return newValue;
		}
		
		
		#endregion
		
		#endregion
	}
}
