/*
 * Records one transform registration: the component name, the transform name, the tab and page
 * names, and the feature. One constructor copies the name and feature from a component, and the
 * other takes them as arguments.
 */
namespace DALTALIX
{
	public class RegisteredTransform
	{
		/// <summary>
		/// comp is dereferenced at once, so it must not be null.
		/// </summary>
		public RegisteredTransform(IComponentBase comp, string transfromName, string tabName, string pageName)
		{
			ComponentName = comp.ObjectName;
			Transform = transfromName;
			TabName = tabName;
			PageName = pageName;
			Feature = comp.Feature;
		}

		public RegisteredTransform(DALTALIXFeature feature, string componentName, string transfromName, string tabName, string pageName)
		{
			ComponentName = componentName;
			Transform = transfromName;
			TabName = tabName;
			PageName = pageName;
			Feature = feature;
		}

		public string ComponentName {get; private set;}
		public string Transform {get; private set;}
		public string PageName {get; private set;}
		public string TabName {get; private set;}
		public DALTALIXFeature Feature {get; private set;}
	}
}
