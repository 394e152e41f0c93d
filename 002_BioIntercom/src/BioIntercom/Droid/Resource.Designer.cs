#pragma warning disable 1591

namespace BioIntercom.Droid {
	
	
	/// <summary>
	/// Fichier de ressource partiel compilé de l&apos;application/bibliothèque à partir duquel les identifiants de ressource sont générés. Cela signifie que les valeurs de ce fichier peuvent être modifiées.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.2.120")]
	public partial class Resource {
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
	}
}
#pragma warning restore 1591
