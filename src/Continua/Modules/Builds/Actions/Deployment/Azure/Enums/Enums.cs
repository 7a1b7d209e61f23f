using System.ComponentModel;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Enums
{
	/// <summary>
	/// Azure Linux Container Type
	/// </summary>
	public enum AzureLinuxContainerType
	{
		/// <summary>
		/// None
		/// </summary>
		[Description("")]
		None,
		/// <summary>
		/// Compose
		/// </summary>
		COMPOSE,
		/// <summary>
		/// Kube
		/// </summary>
		KUBE
	}

	/// <summary>
	/// Azure Location
	/// </summary>
	public enum AzureLocation
	{
		/// <summary>
		/// Default
		/// </summary>
		[Description("")]
		Default,
		/// <summary>
		/// East Asia
		/// </summary>
		[Description("East Asia")]
		eastasia,
		/// <summary>
		/// Southeast Asia
		/// </summary>
		[Description("Southeast Asia")]
		southeastasia,
		/// <summary>
		/// Central US
		/// </summary>
		[Description("Central US")]
		centralus,
		/// <summary>
		/// East US
		/// </summary>
		[Description("East US")]
		eastus,
		/// <summary>
		/// East US 2
		/// </summary>
		[Description("East US 2")]
		eastus2,
		/// <summary>
		/// West US
		/// </summary>
		[Description("West US")]
		westus,
		/// <summary>
		/// North Central US
		/// </summary>
		[Description("North Central US")]
		northcentralus,
		/// <summary>
		/// South Central US
		/// </summary>
		[Description("South Central US")]
		southcentralus,
		/// <summary>
		/// North Europe
		/// </summary>
		[Description("North Europe")]
		northeurope,
		/// <summary>
		/// West Europe
		/// </summary>
		[Description("West Europe")]
		westeurope,
		/// <summary>
		/// Japan West
		/// </summary>
		[Description("Japan West")]
		japanwest,
		/// <summary>
		/// Japan East
		/// </summary>
		[Description("Japan East")]
		japaneast,
		/// <summary>
		/// Brazil South
		/// </summary>
		[Description("Brazil South")]
		brazilsouth,
		/// <summary>
		/// Australia East
		/// </summary>
		[Description("Australia East")]
		australiaeast,
		/// <summary>
		/// Australia Southeast
		/// </summary>
		[Description("Australia Southeast")]
		australiasoutheast,
		/// <summary>
		/// South India
		/// </summary>
		[Description("South India")]
		southindia,
		/// <summary>
		/// Central India
		/// </summary>
		[Description("Central India")]
		centralindia,
		/// <summary>
		/// West India
		/// </summary>
		[Description("West India")]
		westindia,
		/// <summary>
		/// Canada Central
		/// </summary>
		[Description("Canada Central")]
		canadacentral,
		/// <summary>
		/// Canada East
		/// </summary>
		[Description("Canada East")]
		canadaeast,
		/// <summary>
		/// UK South
		/// </summary>
		[Description("UK South")]
		uksouth,
		/// <summary>
		/// UK West
		/// </summary>
		[Description("UK West")]
		ukwest,
		/// <summary>
		/// West Central US
		/// </summary>
		[Description("West Central US")]
		westcentralus,
		/// <summary>
		/// West US 2
		/// </summary>
		[Description("West US 2")]
		westus2,
		/// <summary>
		/// Korea Central
		/// </summary>
		[Description("Korea Central")]
		koreacentral,
		/// <summary>
		/// Korea South
		/// </summary>
		[Description("Korea South")]
		koreasouth,
		/// <summary>
		/// France Central
		/// </summary>
		[Description("France Central")]
		francecentral,
		/// <summary>
		/// France South
		/// </summary>
		[Description("France South")]
		francesouth,
		/// <summary>
		/// Australia Central
		/// </summary>
		[Description("Australia Central")]
		australiacentral,
		/// <summary>
		/// Australia Central 2
		/// </summary>
		[Description("Australia Central 2")]
		australiacentral2,
		/// <summary>
		/// South Africa North
		/// </summary>
		[Description("South Africa North")]
		southafricanorth,
		/// <summary>
		/// South Africa West
		/// </summary>
		[Description("South Africa West")]
		southafricawest,
		/// <summary>
		/// Custom
		/// </summary>
		Custom
	}

	/// <summary>
	/// Azure Log Level
	/// </summary>
	public enum AzureLogLevel
	{
		/// <summary>
		/// Normal
		/// </summary>
		Normal,
		/// <summary>
		/// Verbose
		/// </summary>
		Verbose,
		/// <summary>
		/// Debug
		/// </summary>
		Debug
	}

	/// <summary>
	/// Azure OS Type
	/// </summary>
	public enum AzureOSType
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,
		/// <summary>
		/// Linux
		/// </summary>
		Linux,
		/// <summary>
		/// Windows
		/// </summary>
		Windows
	}

	/// <summary>
	/// Azure Plan Host
	/// </summary>
	public enum AzurePlanHost
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,
		/// <summary>
		/// Linux
		/// </summary>
		Linux,
		/// <summary>
		/// HyperV
		/// </summary>
		[Description("Hyper-V")]
		HyperV
	}

	/// <summary>
	/// Azure Pricing Tier
	/// </summary>
	public enum AzurePricingTier
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,
		/// <summary>
		/// B1
		/// </summary>
		[Description("B1 (Basic Small)")]
		B1,
		/// <summary>
		/// B2
		/// </summary>
		[Description("B2 (Basic Medium)")]
		B2,
		/// <summary>
		/// B3
		/// </summary>
		[Description("B3 (Basic Large)")]
		B3,
		/// <summary>
		/// D1
		/// </summary>
		[Description("D1 (Shared)")]
		D1,
		/// <summary>
		/// F1
		/// </summary>
		[Description("F1 (Free)")]
		F1,
		/// <summary>
		/// P1
		/// </summary>
		[Description("P1 (Premium Small)")]
		P1,
		/// <summary>
		/// P1V2
		/// </summary>
		[Description("P1V2 (Premium V2 Small)")]
		P1V2,
		/// <summary>
		/// P2
		/// </summary>
		[Description("P2 (Premium Medium)")]
		P2,
		/// <summary>
		/// P2V2
		/// </summary>
		[Description("P2V2 (Premium V2 Medium)")]
		P2V2,
		/// <summary>
		/// P3
		/// </summary>
		[Description("P3 (Premium Large)")]
		P3,
		/// <summary>
		/// P3V2
		/// </summary>
		[Description("P3V2 (Premium V2 Large)")]
		P3V2,
		/// <summary>
		/// PC2
		/// </summary>
		[Description("PC2 (Premium Container Small)")]
		PC2,
		/// <summary>
		/// PC3
		/// </summary>
		[Description("PC3 (Premium Container Medium)")]
		PC3,
		/// <summary>
		/// PC4
		/// </summary>
		[Description("PC4 (Premium Container Large)")]
		PC4,
		/// <summary>
		/// S1
		/// </summary>
		[Description("S1 (Standard Small)")]
		S1,
		/// <summary>
		/// S2
		/// </summary>
		[Description("S2 (Standard Medium)")]
		S2,
		/// <summary>
		/// S3
		/// </summary>
		[Description("S3 (Standard Large)")]
		S3,
		/// <summary>
		/// Custom
		/// </summary>
		Custom
	};

	/// <summary>
	/// Azure Storage Container Public Access Type
	/// </summary>
	public enum AzureStorageContainerPublicAccessType
	{
		/// <summary>
		/// Off
		/// </summary>
		off,
		/// <summary>
		/// Blob
		/// </summary>
		blob,
		/// <summary>
		/// Container
		/// </summary>
		container
	}

	/// <summary>
	/// Azure Storage Kind
	/// </summary>
	public enum AzureStorageKind
	{
		/// <summary>
		/// BlobStorage
		/// </summary>
		BlobStorage,
		/// <summary>
		/// BlockBlobStorage
		/// </summary>
		BlockBlobStorage,
		/// <summary>
		/// FileStorage
		/// </summary>
		FileStorage,
		/// <summary>
		/// Storage
		/// </summary>
		Storage,
		/// <summary>
		/// StorageV2
		/// </summary>
		[Description("Storage v2")]
		StorageV2
	}

	/// <summary>
	/// Azure Storage Pricing Tier
	/// </summary>
	public enum AzureStoragePricingTier
	{
		/// <summary>
		/// Premium LRS
		/// </summary>
		[Description("Premium LRS")]
		Premium_LRS,
		/// <summary>
		/// Premium ZRS
		/// </summary>
		[Description("Premium ZRS")]
		Premium_ZRS,
		/// <summary>
		/// Standard GRS
		/// </summary>
		[Description("Standard GRS")]
		Standard_GRS,
		/// <summary>
		/// Standard LRS
		/// </summary>
		[Description("Standard LRS")]
		Standard_LRS,
		/// <summary>
		/// Standard RAGRS
		/// </summary>
		[Description("Standard RAGRS")]
		Standard_RAGRS,
		/// <summary>
		/// Standard ZRS
		/// </summary>
		[Description("Standard ZRS")]
		Standard_ZRS,
		/// <summary>
		/// Custom
		/// </summary>
		Custom
	};

	/// <summary>
	/// Azure Storage Service
	/// </summary>
	public enum AzureStorageServices
	{
		/// <summary>
		/// Blob
		/// </summary>
		Blob,
		/// <summary>
		/// File
		/// </summary>
		File,
		/// <summary>
		/// Queue
		/// </summary>
		Queue,
		/// <summary>
		/// Table
		/// </summary>
		Table
	};

	/// <summary>
	/// Azure Web App Control Action
	/// </summary>
	public enum AzureWebAppControlAction
	{
		/// <summary>
		/// Start the Web App
		/// </summary>
		Start,
		/// <summary>
		/// Stop the Web App
		/// </summary>
		Stop,
		/// <summary>
		/// Restart the Web App
		/// </summary>
		Restart
	};

	/// <summary>
	/// Azure Web Runtime
	/// </summary>
	public enum AzureWebRuntime
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,
		/// <summary>
		/// ASP.NET 4.7
		/// </summary>
		[Description("aspnet|v4.7")]
		aspnet_v4_7,
		/// <summary>
		/// ASP.NET 3.5
		/// </summary>
		[Description("aspnet|v3.5")]
		aspnet_v3_5,
		/// <summary>
		/// Node 0.6
		/// </summary>
		[Description("node|0.6")]
		node_0_6,
		/// <summary>
		/// Node 0.8
		/// </summary>
		[Description("node|0.8")]
		node_0_8,
		/// <summary>
		/// Node 0.10
		/// </summary>
		[Description("node|0.10")]
		node_0_10,
		/// <summary>
		/// Node 0.12
		/// </summary>
		[Description("node|0.12")]
		node_0_12,
		/// <summary>
		/// Node 4.8
		/// </summary>
		[Description("node|4.8")]
		node_4_8,
		/// <summary>
		/// Node 6.5
		/// </summary>
		[Description("node|6.5")]
		node_6_5,
		/// <summary>
		/// Node 6.9
		/// </summary>
		[Description("node|6.9")]
		node_6_9,
		/// <summary>
		/// Node 6.12
		/// </summary>
		[Description("node|6.12")]
		node_6_12,
		/// <summary>
		/// Node 7.10
		/// </summary>
		[Description("node|7.10")]
		node_7_10,
		/// <summary>
		/// Node 8.1
		/// </summary>
		[Description("node|8.1")]
		node_8_1,
		/// <summary>
		/// Node 8.4
		/// </summary>
		[Description("node|8.4")]
		node_8_4,
		/// <summary>
		/// Node 8.5. Every member name swaps each "." in the version for "_" and drops the "|",
		/// because a C# identifier can hold neither character. The dotted "name|version" text lives
		/// only in the Description, so a new member needs both the name and the matching
		/// Description.
		/// </summary>
		[Description("node|8.5")]
		node_8_5,
		[Description("node|8.9")]
		node_8_9,
		/// <summary>
		/// Node 8.10. Versions compare by component, not as decimals, so this follows 8.9. As a
		/// decimal, "8.10" would read as 8.1, which is node_8_1.
		/// </summary>
		[Description("node|8.10")]
		node_8_10,
		[Description("node|8.11")]
		node_8_11,
		/// <summary>
		/// Node 10.0. The trailing ".0" is part of the version text and stays in the Description,
		/// matching the "_0" at the end of the member name.
		/// </summary>
		[Description("node|10.0")]
		node_10_0,
		[Description("node|10.6")]
		node_10_6,
		/// <summary>
		/// PHP 5.6. This uses the same two-field "language|version" form as the Node and ASP.NET
		/// entries, unlike the four-field Java form below.
		/// </summary>
		[Description("php|5.6")]
		php_5_6,
		[Description("php|7.0")]
		php_7_0,
		[Description("php|7.1")]
		php_7_1,
		[Description("php|7.2")]
		php_7_2,
		/// <summary>
		/// Python 2.7. This is the two-field form "python|2.7". No container field follows.
		/// </summary>
		[Description("python|2.7")]
		python_2_7,
		[Description("python|3.6")]
		python_3_6,
		/// <summary>
		/// Java 1.7 on Tomcat 7.0. Java entries carry four "|"-separated fields in the Description:
		/// language, Java version, web container and container version. For example,
		/// "java|1.7|Tomcat|7.0" gives "java", "1.7", "Tomcat" and "7.0".
		/// </summary>
		[Description("java|1.7|Tomcat|7.0")]
		java_1_7_Tomcat_7_0,
		[Description("java|1.7|Tomcat|8.0")]
		java_1_7_Tomcat_8_0,
		[Description("java|1.7|Tomcat|8.5")]
		java_1_7_Tomcat_8_5,
		[Description("java|1.7|Tomcat|9.0")]
		java_1_7_Tomcat_9_0,
		/// <summary>
		/// Java 1.7 on Jetty 9.1. The third field names the container, so Jetty and Tomcat entries
		/// differ only there and in the fourth field, not in the Java version.
		/// </summary>
		[Description("java|1.7|Jetty|9.1")]
		java_1_7_Jetty_9_1,
		[Description("java|1.7|Jetty|9.3")]
		java_1_7_Jetty_9_3,
		/// <summary>
		/// Java 1.8 on Tomcat 7.0. Each Java version repeats the same six container pairs, so a new
		/// Java version needs six members to keep the lists in step.
		/// </summary>
		[Description("java|1.8|Tomcat|7.0")]
		java_1_8_Tomcat_7_0,
		[Description("java|1.8|Tomcat|8.0")]
		java_1_8_Tomcat_8_0,
		[Description("java|1.8|Tomcat|8.5")]
		java_1_8_Tomcat_8_5,
		[Description("java|1.8|Tomcat|9.0")]
		java_1_8_Tomcat_9_0,
		[Description("java|1.8|Jetty|9.1")]
		java_1_8_Jetty_9_1,
		[Description("java|1.8|Jetty|9.3")]
		java_1_8_Jetty_9_3,
		/// <summary>
		/// Java 11 on Tomcat 7.0. The Java version cannot be recovered by splitting the member name
		/// on "_". Here the name gives "11", but java_1_7_Tomcat_7_0 gives "1" and "7" for version
		/// 1.7. Read the Description instead.
		/// </summary>
		[Description("java|11|Tomcat|7.0")]
		java_11_Tomcat_7_0,
		[Description("java|11|Tomcat|8.0")]
		java_11_Tomcat_8_0,
		[Description("java|11|Tomcat|8.5")]
		java_11_Tomcat_8_5,
		[Description("java|11|Tomcat|9.0")]
		java_11_Tomcat_9_0,
		[Description("java|11|Jetty|9.1")]
		java_11_Jetty_9_1,
		/// <summary>
		/// Java 11 on Jetty 9.3. New runtimes belong above Custom. Members take implicit values by
		/// position, so inserting one anywhere in this list shifts the numeric value of every later
		/// member, Custom included.
		/// </summary>
		[Description("java|11|Jetty|9.3")]
		java_11_Jetty_9_3,
		/// <summary>
		/// Custom
		/// </summary>
		Custom
	};

	/// <summary>
	/// Azure login and logout around the action's commands.
	/// </summary>
	public enum AzureAuthenticationAction
	{
		Login,
		Logout
	}

	/// <summary>
	/// Storage account --access-tier; Default passes none.
	/// </summary>
	public enum AzureAccessTier
	{
		Default,
		Cool,
		Hot
	}

	/// <summary>
	/// Storage account --bypass; AzureServices is the default and is not passed.
	/// </summary>
	public enum AzureBypass
	{
		AzureServices,
		Logging,
		Metrics,
		None
	}

	/// <summary>
	/// Storage account --default-action; Allow is the default and is not passed.
	/// </summary>
	public enum AzureDefaultAction
	{
		Allow,
		Deny
	}

	/// <summary>
	/// Function app --runtime (member name); Default passes none.
	/// </summary>
	public enum AzureFunctionRuntime
	{
		Default,
		dotnet,
		node,
		java,
		python,
		powershell
	}

	/// <summary>
	/// Function app --consumption-plan-location; Custom uses the custom location text and None
	/// passes none.
	/// </summary>
	public enum AzureConsumptionPlanLocation
	{
		None,
		Custom
	}

	/// <summary>
	/// Blob --type (member name); Default passes none.
	/// </summary>
	public enum AzureBlobType
	{
		Default,
		append,
		block,
		page
	}

	/// <summary>
	/// Page blob --tier (member name); Default passes none.
	/// </summary>
	public enum AzureBlobPricingTier
	{
		Default,
		P4,
		P6,
		P10,
		P15,
		P20,
		P30,
		P40,
		P50,
		P60,
		P70,
		P80
	}

	/// <summary>
	/// Blob --delete-snapshots (member name); None passes none.
	/// </summary>
	public enum AzureBlobSnapshotDeleteOption
	{
		None,
		include,
		only
	}
}
