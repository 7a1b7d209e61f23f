/*
 * WCF contract for build cleanup policies at global, project and configuration level, plus their
 * individual rules. Create and update take runNow and the remove calls take runEfectivePolicyNow;
 * both default to false.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Continua.Common.Services.Faults;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Modules.Builds.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IBuildExpirationPolicyService
    {
      /// <summary>
      /// Both ids are nullable, so the call can be made with either, both or neither.
      /// </summary>
      [OperationContract]
      void RunPolicy(Guid? configurationId, Guid? projectId);

      [OperationContract]
      BuildCleanupPolicyDTO GetGlobalPolicy();

      [OperationContract]
      void CreatePolicy(BuildCleanupPolicyDTO policyDTO, bool runNow = false);

      [OperationContract]
      BuildCleanupPolicyDTO GetEffectivePolicyForProject(Guid projectID);

      [OperationContract]
      BuildCleanupPolicyDTO GetEffectivePolicyForConfiguration(Guid configurationID);

      [OperationContract]
      void UpdatePolicy(BuildCleanupPolicyDTO policyDTO, bool runNow = false);

      [OperationContract]
      void DeletePolicy(BuildCleanupPolicyDTO policyDTO);

      [OperationContract]
      void RemovePolicyForConfiguration(Guid configurationID, bool runEfectivePolicyNow = false);
      
      [OperationContract]
      void RemovePolicyForProject(Guid projectID, bool runEfectivePolicyNow = false);

      [OperationContract]
      BuildCleanupPolicyRuleDTO GetPolicyRuleById(Guid policyRuleId);

      [OperationContract]
      bool DeletePolicyRuleById(Guid policyRuleId);

      /// <summary>
      /// Returns the rule's Guid together with whether it is overriding a project policy.
      /// </summary>
      [OperationContract]
      (Guid Id, bool IsOverridingProjectPolicy) CreateOrUpdatePolicyRule(BuildCleanupPolicyRuleDTO policyRule);

      [OperationContract]
      BuildCleanupPolicyRuleDTO RemoveRuleOverrideById(Guid id);
    }
}
