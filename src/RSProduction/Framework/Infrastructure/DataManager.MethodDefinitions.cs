/*
 * Builds method metadata from the loaded entity list and attaches it to the entity definitions in
 * _entityDefinitions. InjectMethodDefinitions splits the entities into method records and
 * parameter records. It turns each method record into an RSMetaMethod with its parameters and
 * stores it in the Methods dictionary of the definition it references. Errors are logged per
 * method, so one bad record does not stop the rest. It expects entityList and _entityDefinitions
 * to be filled before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRepositoryShared;
using DataRepositoryShared.Data;
using DataRepositoryShared.Syncronization;
using ALNEVIO.RSProduction.Utils;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public partial class DataManager
    {
        #region Private Methods
        private void InjectMethodDefinitions()
        {
            try
            {
                // Both lists are built once here; parameters are later matched to their method by
                // scanning methodParameters.
                List<RSEntity> methods = entityList.GetList().Where(x => x.EntityTypeId == RSEntityTypes.RSMethodDefinition).ToList();
                List<RSEntity> methodParameters = entityList.GetList().Where(x => x.EntityTypeId == RSEntityTypes.RSMethodParameterDefinition).ToList();
                foreach (RSEntity method in methods)
                {
                    try
                    {
                        // Reference fields hold a List<Guid> and only the first entry is used, so
                        // an empty list yields Guid.Empty. A DataValue of another type makes the
                        // cast throw, which the per-method catch logs.
                        Guid definitionType = ((List<Guid>)method.FieldData[RSEntityTypes.RSMethodDefinition_EntityDefinition].DataValue).FirstOrDefault();
                        Guid returnDataType = ((List<Guid>)method.FieldData[RSEntityTypes.RSMethodDefinition_ReturnDataType].DataValue).FirstOrDefault();

                        // A method pointing at an unknown definition, including Guid.Empty, is
                        // skipped with a warning instead of failing.
                        if (!_entityDefinitions.ContainsKey(definitionType))
                        {
                            _log.Warning(string.Format("Found method bound to an entity that does not exist, entity-id: {0}", definitionType), "InjectMethodDefinitions");
                            continue;
                        }

                        // Stays false when the field is missing or null, and TryParse also sets it
                        // to false when the text is not a bool.
                        bool generateCommand = false;
                        if (method.FieldData.ContainsKey(RSEntityTypes.RSMethodDefinition_GenerateCommand) &&
                            method.FieldData[RSEntityTypes.RSMethodDefinition_GenerateCommand].DataValue != null)
                            bool.TryParse(method.FieldData[RSEntityTypes.RSMethodDefinition_GenerateCommand].DataValue.ToString(), out generateCommand);


                        RSMetaMethod methodDefinition = new RSMetaMethod
                        {
                            EntityTypeID = definitionType,
                            Caption = TypeHelper.RemoveIllegalChars(method.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString().Trim()),
                            ID = method.Id,
                            MethodBody = method.FieldData[RSEntityTypes.RSMethodDefinition_MethodBody].DataValue.ToString(),
                            ReturnDataType = returnDataType,
                            GenerateCommand = generateCommand
                        };

                        // If trimming and removing illegal characters leaves nothing, the throw is
                        // caught below and this method is skipped.
                        if (string.IsNullOrEmpty(methodDefinition.Caption))
                        {
                            throw new ArgumentException("Method with illegal name", method.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString());
                        }
                        // Compares the raw value with the trimmed and cleaned one, so a caption
                        // that only had surrounding spaces also logs this warning.
                        if (method.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString() != methodDefinition.Caption)
                        {
                            _log.Warning(String.Format("Found method with illegal name, changed it from {0} to {1}", method.FieldData[RSEntityTypes.RSMethodDefinition_Caption].DataValue.ToString(), methodDefinition.Caption), "InjectMethodDefinitions");
                        }

                        methodDefinition.Parameters = new Dictionary<Guid, RSMetaMethodParameter>();

                        // Counts parameters in list order and supplies the position when none is
                        // stored.
                        int autoPosition = 0;
                        List<RSEntity> parameters = methodParameters.Where(p => ((List<Guid>)p.FieldData[RSEntityTypes.RSMethodParameterDefinition_MethodDefinition].DataValue).FirstOrDefault() == methodDefinition.ID).ToList();
                        foreach (RSEntity parameter in parameters)
                        {
                            Guid dataType = ((List<Guid>)parameter.FieldData[RSEntityTypes.RSMethodParameterDefinition_DataType].DataValue).FirstOrDefault();

                            // For example, the third matched parameter with no Position field gets
                            // position 2. A stored value that does not parse leaves position at 0,
                            // because TryParse sets its out value on failure.
                            int position = autoPosition;
                            if (parameter.FieldData.ContainsKey(RSEntityTypes.RSMethodParameterDefinition_Position) &&
                                parameter.FieldData[RSEntityTypes.RSMethodParameterDefinition_Position].DataValue != null)
                                int.TryParse(parameter.FieldData[RSEntityTypes.RSMethodParameterDefinition_Position].DataValue.ToString(), out position);

                            RSMetaMethodParameter param = new RSMetaMethodParameter
                            {
                                ID = parameter.Id,
                                Caption = parameter.FieldData[RSEntityTypes.RSMethodParameterDefinitionn_Caption].DataValue.ToString(),
                                DataType = dataType,
                                Position = position
                            };

                            // A duplicate parameter Id makes Add throw, which drops the whole
                            // method through the catch.
                            methodDefinition.Parameters.Add(parameter.Id, param);

                            autoPosition++;
                        }

                        // The Methods dictionary is created on first use for each definition.
                        if (_entityDefinitions[methodDefinition.EntityTypeID].Methods == null)
                            _entityDefinitions[methodDefinition.EntityTypeID].Methods = new Dictionary<Guid, RSMetaMethod>();
                        if (!_entityDefinitions[methodDefinition.EntityTypeID].Methods.ContainsKey(methodDefinition.ID))
                            _entityDefinitions[methodDefinition.EntityTypeID].Methods.Add(methodDefinition.ID, methodDefinition);
                        else
                        {
                            // An existing entry with the same Id is replaced and a message is
                            // sent, so the last record processed wins.
                            _entityDefinitions[methodDefinition.EntityTypeID].Methods.Remove(methodDefinition.ID);
                            _entityDefinitions[methodDefinition.EntityTypeID].Methods.Add(methodDefinition.ID, methodDefinition);
                            SendAndLogInformationMessage(string.Format("Method: {0} was already added to: {1}", methodDefinition.Caption, _entityDefinitions[methodDefinition.EntityTypeID].Caption));
                        }

                    }
                    catch (Exception e)
                    {
                        // The failed method is left out and the loop goes on to the next record.
                        _log.UnhandledException(e, "InjectMethodDefinitions");
                        continue;
                    }



                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-method try, such as errors while building the
                // two filtered lists.
                _log.UnhandledException(ex, "InjectMethodDefinitions");
            }
        }
        #endregion

    }
}
