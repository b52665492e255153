/*
 * Exposes save, get-dirty and set-dirty as a single-instance WCF service and hands each call to
 * its event subscribers. With no subscriber, Save and SetDirty do nothing and GetDirty returns
 * false.
 */
using System;

using Connectivity.Explorer.Document;
using System.ServiceModel;

namespace Connectivity.PreviewHandler
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class DwfWrapperDirtyServiceHost : IDwfWrapperDirtyService
	{
		public event Action<string> OnSave;
		public event Action<bool> OnSetDirty;
		public event Func<bool> OnGetDirty;

		public void Save(string fileName)
		{
			if (this.OnSave != null)
			{
				this.OnSave.Invoke(fileName);
			}
		}

		public bool GetDirty()
		{
			if (this.OnGetDirty != null)
			{
				return this.OnGetDirty.Invoke();
			}
			// False is the answer when nothing has subscribed yet.
			return false;
		}

		public void SetDirty(bool dirty)
		{
			if (this.OnSetDirty != null)
			{
				this.OnSetDirty.Invoke(dirty);
			}
		}
	}
}
