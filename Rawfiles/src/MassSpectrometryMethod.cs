/*
 * Keeps the mass spectrometry method text and, when it is not null, lets ScanEvent.Parse fill the
 * scan event list and the header values.
 */
using System.Collections.Generic;

namespace Rawfiles {
	public class MassSpectrometryMethod {
		public readonly string method;

		public readonly IList<ScanEvent> scanEvents;
		public readonly string scanEventInfo;

		public readonly double msRunTime;
		public readonly string tuneMethod;
		public readonly string experimentType;
		public readonly double startDelay;
		public readonly bool lockMasses;
		public readonly string instrument;

		public MassSpectrometryMethod(string method) {
			this.method = method;
			// A null method leaves scanEvents null and the other fields at their defaults.
			if(method == null) return;
			scanEvents = new List<ScanEvent>();
			ScanEvent.Parse(this.method, scanEvents, out instrument, out msRunTime, out startDelay, out tuneMethod, out lockMasses, out scanEventInfo);
		}
	}
}
