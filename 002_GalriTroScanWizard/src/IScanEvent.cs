/*
 * Declares Create, which takes an event type and an optional report Uri that defaults to null.
 */
using System;

namespace GalriTro.ScanWizard
{
	public interface IScanEvent
	{
		void Create(string eventType, Uri reportUrl = null);
	}
}
