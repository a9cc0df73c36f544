/*
 * Links a crewman's assigned Job to a DestinationHandler. The explicit IJobHandlerMembers methods
 * set or clear Job and raise JobAssigned or JobUnassigned; unassigning also clears the
 * destination. On each Update, the job is dropped if it now belongs to another ship or is no
 * longer valid. Otherwise the handler asks the job for a destination when none is set, or lets the
 * job adjust the current one. On arrival the job supplies the next destination, and an invalidated
 * destination unassigns the crewman.
 */
using Garvetix.Localization;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Events;
using Halfling.Input;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Logging;
using Halfling.Windows;
using System;
using Halfling.Graphics.RenderTrees;
using Halfling.Random;

namespace Garvetix.Ships.Crew
{
    internal class JobHandler : Crewman.IJobHandlerMembers
    {
        private readonly Crewman _crewman;
        private readonly DestinationHandler _destHandler;



        public Job Job { get; private set; }



        public event EventHandler<EventArgs> JobAssigned;
        public event EventHandler<EventArgs> JobUnassigned;



        public JobHandler(Crewman crewman, DestinationHandler destHandler)
        {
            _crewman = crewman ?? throw new ArgumentNullException(nameof(crewman));
            _destHandler = destHandler ?? throw new ArgumentNullException(nameof(destHandler));

            _destHandler.Arrived += OnArrived;
            _destHandler.Invalidated += OnDestinationInvalidated;
        }



        public void Update()
        {
            if (Job == null)
                return;


            // Leaving the ship or losing validity unassigns the crewman before any destination
            // work is done this frame.
            if (Job.Ship != _crewman.Ship || !Job.IsCurrentlyValidFor(_crewman))
            {
                Job.UnassignCrewman(_crewman);
            }
            else
            {
                if (!_destHandler.Destination.HasValue)
                {
                    _destHandler.Destination = Job.GetDestination(_crewman);
                }
                else
                {
                    Job.UpdateDestinationOf(_crewman, _destHandler);
                }
            }
        }



        void Crewman.IJobHandlerMembers.OnAssignedToJob(Job job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            // A crewman holds only one job at a time, so the current one must be unassigned before
            // a new one is taken.
            if (Job != null) throw new InvalidOperationException("This crewman is already assigned to a job.");


            Job = job;
            JobAssigned?.Invoke(this, EventArgs.Empty);
        }
        void Crewman.IJobHandlerMembers.OnUnassignedFromJob()
        {
            if (Job == null) throw new InvalidOperationException("This crewman is not assigned to a job.");

            Job = null;
            _destHandler.Destination = null;
            JobUnassigned?.Invoke(this, EventArgs.Empty);
        }



        private void OnArrived(object sender, EventArgs e)
        {
            if (Job != null)
            {
                Job.OnCrewmanArrived(_crewman, out Destination? dest);

                // The job may return null here, which clears the destination, so the next Update
                // asks the job for a fresh one through GetDestination.
                _destHandler.Destination = dest;
            }
        }
        private void OnDestinationInvalidated(object sender, EventArgs e)
        {
            Job?.UnassignCrewman(_crewman);
        }
    }
}
