/*
 * Serializable contract holding only an onboarding secret under "onboardingSecret".
 */
using System.Runtime.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts {

	[DataContract]
	public class OnboardingContract {

		[DataMember(Name = "onboardingSecret")]
		public string OnboardingSecret { get; set; }
	}
}
