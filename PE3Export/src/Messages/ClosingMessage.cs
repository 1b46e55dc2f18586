/*
 * Message that unpacks a two-element bool array into export and cancel flags and exposes a fixed
 * identifier string.
 */
using GalaSoft.MvvmLight.Messaging;

namespace PE3Export.Messages
{
    public class ClosingMessage : GenericMessage<bool[]>
    {
        public static string Identifier { get { return "pe3ExportClosing"; } }

        /// <summary>
        /// Index 0 becomes exportSelected and index 1 becomes cancelSelected, so an array shorter
        /// than two elements throws.
        /// </summary>
        public ClosingMessage(bool[] options) : base (options)
        {
            this.exportSelected = options[0];
            this.cancelSelected = options[1];
        }

		#region Properties

		public bool exportSelected
		{
			get;
			set;
		}

		public bool cancelSelected
		{
			get;
			set;
		}
        #endregion

    }
}
