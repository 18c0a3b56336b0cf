#pragma warning disable 1591

namespace JamesBondFanQuiz {
	
	
	/// <summary>
	///  Fake doc for JamesBondFanQuiz.Resource
	///  <para>Initial value:</para>
	///  <code>
	///  public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {%0A%0A  public Resource() {%0A  }%0A}%0A
	///  </code>
	/// </summary>
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Android.Resource.Designer", "8.0.0.0")]
	public class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource() {
		}
	}
}
#pragma warning restore 1591
