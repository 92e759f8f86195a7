/*
 * Checks each WCF service contract interface in the core assembly. Every WebGet parameter must be
 * a type that can be bound from query text, and a web channel must be creatable for the contract.
 */
namespace Lanralin.Core.Tests
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Reflection;
	using System.ServiceModel;
	using System.ServiceModel.Web;
	using Xunit;

	public class ServiceContractTests
	{
		[Fact]
		public void EveryContractTakesQueryTypesAndBuildsAChannel()
		{
			var contracts = typeof(Cluster).Assembly.GetTypes()
				.Where(t => t.IsInterface && t.GetCustomAttribute<ServiceContractAttribute>() != null).ToList();
			// Fixes the contract count, so adding or removing a contract fails here.
			Assert.Equal(11, contracts.Count);
			foreach (var contract in contracts)
			{
				foreach (var method in contract.GetMethods().Where(m => m.GetCustomAttribute<WebGetAttribute>() != null))
				{
					foreach (var p in method.GetParameters())
					{
						Assert.True(IsQueryType(p.ParameterType), contract.Name + "." + method.Name + " " + p.Name);
					}
				}
				// The contract type is known only at run time, so the generic helper is closed
				// over it by reflection.
				var create = typeof(ServiceContractTests).GetMethod("CreateChannel", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(contract);
				Assert.NotNull(create.Invoke(null, null));
			}
		}

		static bool IsQueryType(Type t)
		{
			return t == typeof(string) || t.IsPrimitive || t.IsEnum || t == typeof(DateTime) || t == typeof(decimal)
				|| TypeDescriptor.GetConverter(t).CanConvertFrom(typeof(string));
		}

		static T CreateChannel<T>() where T : class
		{
			return new WebChannelFactory<T>(new WebHttpBinding(), new Uri("http://localhost:8080/" + typeof(T).Name)).CreateChannel();
		}
	}
}
