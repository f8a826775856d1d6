/*
 * Holds settings values: an installation id, session and window-placement flags, a bearer token
 * string, and VR and field-of-view flags.
 */
using System;

namespace PelnoZa.Client.Common
{
	public class LocalAppSettings
	{
		public Guid InstallationId { get; set; }
		public bool PersistUserSession { get; set; }
		public bool PersistSELBEVELWindowState { get; set; }
		public WindowPlacement SELBEVELWindowPlacement { get; set; }
		public string UserBearerToken { get; set; }
		public bool UseVR { get; set; }
		public bool ManageXplaneFoV { get; set; }
	}

}
