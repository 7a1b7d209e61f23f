namespace Continua.Modules.Builds.Common.Services.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Continua.Common.Services.DataTransferObjects;
    using Continua.Common.Services.Faults;
    using Continua.Variables.Common.DataTransferObjects;

    /// <summary>
    ///     The contract interface for variables services
    /// </summary>
    [ServiceContract]
    [ContinuaFaults]
    public interface IVariablesService
    {
        /// <summary>
        /// Determines the variable reference replacement status for the given 
        /// configuration within the context of the specified project or application.
        /// </summary>
        /// <param name="projectId">The identifier of the project.</param>
        /// <param name="configurationId">The identifier of the configuration.</param>
        [OperationContract]
        (VariableReferenceReplacementStatus status, string message) 
            GetVariableReferenceReplacementStatus(Guid? projectId, Guid? configurationId);

        ///<summary>
        ///  Gets all server level variables
        ///</summary>
        [OperationContract]
        IList<VariableDTO> GetApplicationVariables(NamedEntityDTO onlyMarkVariablesOverriddenByNamespace = null);

        ///<summary>
        ///  Gets all project level variables
        ///</summary>
        [OperationContract]
        IList<VariableDTO> GetProjectVariables(Guid projectId);

        ///<summary>
        ///  Gets server level variables by id
        ///</summary>
        [OperationContract]
        VariableDTO GetApplicationVariable(Guid id);

        /// <summary>
        /// Adds the variable.
        /// </summary>
        /// <param name="variableDTO">The variable dto</param>
        /// <param name="projectId">The project id</param>
        [OperationContract]
        VariableDTO AddVariable(VariableDTO variableDTO, Guid? projectId = null);

        /// <summary>
        /// Updates the variable.
        /// </summary>
        /// <param name="variableDTO">The variable dto</param>
        /// <param name="projectId">The project id </param>
        [OperationContract]
        VariableDTO UpdateVariable(VariableDTO variableDTO, Guid? projectId = null);

        /// <summary>
        ///  Deletes the variable.
        /// </summary>
        /// <param name="variableId">The variable ID</param>
        /// <param name="projectId">The project ID</param>
        [OperationContract]
        void DeleteVariable(Guid variableId, Guid? projectId = null);

        ///<summary>
        ///  Gets all agent level variables
        ///</summary>
        [OperationContract]
        IList<VariableDTO> GetEnvironmentVariables(NamedEntityDTO onlyMarkVariablesOverriddenByNamespace = null);
    }
} 
