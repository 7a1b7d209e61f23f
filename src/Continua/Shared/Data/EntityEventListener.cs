using Continua.Core.EntityInterfaces;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Continua.Shared.Exceptions;
using NHibernate.Event;

namespace Continua.Shared.Data
{
	/// <summary>
	/// Publishes a broker message for each insert, update, delete and collection update of an
	/// IEntity, except for Repository, User and Trigger types, which are skipped by simple type
	/// name.
	/// </summary>
	public sealed class EntityEventListener :  IPostUpdateEventListener, IPostInsertEventListener, IPostDeleteEventListener,
		IPostCollectionUpdateEventListener
	{
		private readonly IMessageBroker _messaging;
		private readonly ILogger _log;
		/// <summary>
		/// Shared across all listener instances, so each closed message type compiles its
		/// constructor once per process rather than once per event.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Func<Guid, ChangeType, EnableChangeType, bool, string, bool, object>> _instanceCreationMethods = new ConcurrentDictionary<string, Func<Guid, ChangeType, EnableChangeType, bool, string, bool, object>>();


		public EntityEventListener(IMessageBroker messaging, ILogger log)
		{
			_messaging = messaging;
			_log = log;
		}

		/// <summary>
		/// Any failure, including a null entity or a message type without the expected constructor,
		/// is logged and swallowed so that publishing can never fail the database operation that
		/// raised the event.
		/// </summary>
		private void PublishNHibernateEntityChangeMessage(IEntity entity, ChangeType change, EnableChangeType enableChanged = 0, bool noOldState = false, bool isTypeChange = false)
		{
			try
			{
				if (entity == null)
					throw new ArgumentNullException(nameof(entity));
				var entityId = entity.Id;
				var entityName = (entity as INamedEntity)?.Name ?? string.Empty;

				// The message is closed over the entity's runtime type, so subscribers can listen
				// for one entity type at a time.
				var closedType = typeof(NHibernateEntityChangedMessage<>).MakeGenericType(entity.GetType());
				dynamic obj = GetLambdaConstructor(closedType)(entityId, change, enableChanged, noOldState, entityName, isTypeChange);
				_messaging.Publish(obj);
			}
			catch (Exception ex)
			{
				_log.Error("Entity Event Listener", "An error occurred while publishing an entity changed message: " + ex.ToDetailedString());
			}
		}

		/// <summary>
		/// Builds and caches a compiled delegate for the public constructor taking (Guid,
		/// ChangeType, EnableChangeType, bool, string, bool), which is much cheaper per call than
		/// reflection invoke.
		/// </summary>
		private static Func<Guid, ChangeType, EnableChangeType, bool, string, bool, object> GetLambdaConstructor(Type typeToCreate)
		{
			Func<Guid, ChangeType, EnableChangeType, bool, string, bool, object> instanceCreationMethod;

			var paramTypes = new[] { typeof(Guid), typeof(ChangeType), typeof(EnableChangeType), typeof(bool), typeof(string), typeof(bool) };

			// The key is the type's full name plus the parameter type list, so two threads may
			// both compile on a first miss; AddOrUpdate keeps whichever finishes last, and either
			// delegate works the same.
			var typeIdentifier = typeToCreate.FullName + " (" + string.Join(", ", paramTypes.Select(at => at.FullName)) + ")";

			if (!_instanceCreationMethods.TryGetValue(typeIdentifier, out instanceCreationMethod))
			{

				try
				{
					// Returns null when no matching constructor exists, and Expression.New then
					// throws, which is wrapped below with the type name.
					var ctor = typeToCreate.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, CallingConventions.HasThis, paramTypes, new ParameterModifier[] { });

					ParameterExpression[] parameters = {
						Expression.Parameter(typeof(Guid), "id"),
						Expression.Parameter(typeof(ChangeType), "change"),
						Expression.Parameter(typeof(EnableChangeType), "enableChanged"),
						Expression.Parameter(typeof(bool), "noOldState"),
						Expression.Parameter(typeof(string), "name"),
						Expression.Parameter(typeof(bool), "isTypeChange")
					};

					instanceCreationMethod = Expression.Lambda<Func<Guid, ChangeType, EnableChangeType, bool, string, bool, object>>(Expression.New(ctor, parameters), parameters).Compile();
					_instanceCreationMethods.AddOrUpdate(typeIdentifier, instanceCreationMethod, (s, ctorExp) => instanceCreationMethod);
				}
				catch (Exception ex)
				{
					throw new Exception("An error occurred while getting lambda constructor for type: " + typeToCreate.FullName + " " + ex.Message, ex);
				}
			}
			return instanceCreationMethod;
		}

		/// <summary>
		/// An update that sets Archived to true publishes only an Archived message; every other
		/// update goes on to the dirty-property checks in OnEntityChanged.
		/// </summary>
		public void OnPostUpdate(PostUpdateEvent @event)
		{
			if (!(@event.Entity is IEntity entity))
			{
				return;
			}

			var entityTypeName = entity.GetType().Name;
			//We don't want to publish changes for the "Repository" or "User" entity changes because they are notifies in other places that are more appropriate
			if (entityTypeName == "Repository")
			{
				return;
			}
			if (entityTypeName == "User")
			{
				return;
			}
			if (entityTypeName == "Trigger")
			{
				//We don't want to publish a change message about triggers because the trigger items are handled explicitly
				return;
			}

			Log.Write.Debug("Entity Event Listener", "Entity of type '{0}' has changed in the database.", entityTypeName);

			//If the OldState IsNull then that means this "update" is actually the setting of the Id. This only happens after an entity is created
			if (@event.OldState == null)
			{
				PublishNHibernateEntityChangeMessage(entity, ChangeType.Updated, noOldState: true);
				//do nothing more, as the "work" has already been done
				return;
			}

			// Assumes PropertyNames and State line up index by index, as NHibernate supplies them.
			var properties = new Dictionary<string, object>();
			for (int i = 0; i < @event.Persister.PropertyNames.Length; i++)
			{
				properties.Add(@event.Persister.PropertyNames[i], @event.State[i]);
			}

			if (properties.ContainsKey("Archived"))
			{
				//Publish a special message for changing an entity to "Archived" - Allows other components to perform any actions necessary as a result of the entity being deprecated/archived
				bool? enabledSetting = properties["Archived"] as bool?;
				// Requires both the new state value and the live entity to report archived before
				// treating this as an archive rather than an ordinary change.
				if (enabledSetting.HasValue && enabledSetting.Value && entity.Archived)
				{
					PublishNHibernateEntityChangeMessage(entity, ChangeType.Archived);
					return;
				}
			}

			OnEntityChanged(@event);
		}

		public Task OnPostUpdateAsync(PostUpdateEvent @event, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				// Checked only before the work starts; the work itself runs synchronously and
				// ignores the token afterwards.
				return Task.FromCanceled<object>(cancellationToken);
			}

			try
			{
				OnPostUpdate(@event);
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{

				return Task.FromException<object>(ex);

			}
		}

		public Task OnPostInsertAsync(PostInsertEvent @event, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled<object>(cancellationToken);
			}

			try
			{
				OnPostInsert(@event);
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{

				return Task.FromException<object>(ex);

			}

		}
		public void OnPostInsert(PostInsertEvent @event)
		{
			IEntity entity = @event.Entity as IEntity;
			// An empty Id means no identifier has been assigned yet, so there is nothing useful to
			// announce.
			if (entity == null || entity.Id == Guid.Empty)
			{
				return;
			}

			var entityTypeName = @event.Entity.GetType().Name;
			//We don't want to publish a message to entity changes for the "Repository" or "User" entity changes - they are dealt with in the proper handlers
			if (entityTypeName == "Repository")
			{
				return;
			}
			if (entityTypeName == "User")
			{
				return;
			}
			if (entityTypeName == "Trigger")
			{
				//We don't want to publish a change message about triggers because the trigger items are handled explicitly
				return;
			}

			Log.Write.Debug("Entity Event Listener", "Entity of type '{0}' has been inserted into the database.", entityTypeName);

			PublishNHibernateEntityChangeMessage(entity, ChangeType.Created);
		}

		public void OnPostDelete(PostDeleteEvent @event)
		{
			if (!(@event.Entity is IEntity entity))
			{
				return;
			}

			var entityTypeName = @event.Entity.GetType().Name;
			//We don't want to publish changes for the "Repository" or "User" entity changes because they are notifies in other places that are more appropriate
			if (entityTypeName == "Repository")
			{
				return;
			}
			if (entityTypeName == "User")
			{
				return;
			}
			if (entityTypeName == "Trigger")
			{
				return;
			}

			Log.Write.Debug("Entity Event Listener", "Entity of type '{0}' has deleted from the database.", @event.Entity.GetType().Name);

			PublishNHibernateEntityChangeMessage(entity, ChangeType.Deleted);
		}

		public void OnPostUpdateCollection(PostCollectionUpdateEvent @event)
		{
			if (!(@event.AffectedOwnerOrNull is IEntity entity))
			{
				return;
			}

			// Collection changes on RegisteredAgent are dropped so that agent connects and
			// disconnects do not flood change messages.
			if (entity.GetType().Name == "RegisteredAgent")
			{
				//We don't want to trigger a LogicData/ LogicPolicyData changed message when a disconnect happens.
				return;
			}
			PublishNHibernateEntityChangeMessage(entity, ChangeType.Updated);
		}






		/// <summary>
		/// Lets the entity veto the message and flag a type change, based on the properties that
		/// actually differ.
		/// </summary>
		private void OnEntityChanged(PostUpdateEvent @event)
		{

			if (!(@event.Entity is IEntity entity))
			{
				return;
			}

			var entityTypeName = entity.GetType().Name;
			//We don't want to publish changes for the "Repository" or "User" entity changes because they are notifies in other places that are more appropriate
			if (entityTypeName == "Repository")
			{
				return;
			}
			if (entityTypeName == "User")
			{
				return;
			}
			if (entityTypeName == "Trigger")
			{
				//We don't want to publish a change message about triggers because the trigger items are handled explicitly
				return;
			}

			bool isTypeChange = false;
			if (@event.OldState != null)
			{
				//This is the logic we need to use to determine what specific fields were modified so they can be exposed in the entity changed message
				int[] dirtyProperties = @event.Persister.FindDirty(@event.State, @event.OldState, @event.Entity, @event.Session);
				var changedProperties = new Dictionary<string, object>();
				foreach (var index in dirtyProperties)
				{
					// The map holds the old values of the dirty properties, keyed by property
					// name, not the new ones.
					changedProperties.Add(@event.Persister.PropertyNames[index], @event.OldState[index]);
				}

				if (!entity.CanSendChangeMessage(changedProperties))
				{
					//We don't want to send change messages if we don't deem it to be valid
					return;
				}
				isTypeChange = entity.IsTypeChange(changedProperties);
			}

			PublishNHibernateEntityChangeMessage(entity, ChangeType.Updated, isTypeChange: isTypeChange);
		}

		public Task OnPostDeleteAsync(PostDeleteEvent @event, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled<object>(cancellationToken);
			}

			try
			{
				OnPostDelete(@event);
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{

				return Task.FromException<object>(ex);

			}
		}


		public Task OnPostUpdateCollectionAsync(PostCollectionUpdateEvent @event, CancellationToken cancellationToken)
		{
			if (cancellationToken.IsCancellationRequested)
			{
				return Task.FromCanceled<object>(cancellationToken);
			}

			try
			{
				OnPostUpdateCollection(@event);
				return Task.CompletedTask;
			}
			catch (Exception ex)
			{

				return Task.FromException<object>(ex);

			}
		}
	}
}
