/*
 * Declares add, update and delete of variables, each taking a nullable project id, plus a call
 * that sets the overridden flag on variable DTOs.
 */
using System;
using VariableDTO = Continua.Variables.Common.DataTransferObjects.VariableDTO;
using Continua.Common.Services.DataTransferObjects;
using System.Collections.Generic;
using SV = Continua.Shared.Variables;

namespace Continua.Modules.Builds;

public interface IVariableManager
{
	void DeleteVariable(Guid variableId, Guid? projectId);
	SV::Variable AddVariable(VariableDTO variableDTO, Guid? projectId);
	SV::Variable UpdateVariable(VariableDTO variableDTO, Guid? projectId);
	/// <summary>
	/// overriddenByNamespace defaults to null, and the DTO list and the variable entity list are
	/// passed side by side.
	/// </summary>
	void SetIsOverriddenFlagForListOfVariables(
		IList<VariableDTO> variableDtos, 
		IList<SV::Variable> variables, 
		NamedEntityDTO overriddenByNamespace = null);
}
