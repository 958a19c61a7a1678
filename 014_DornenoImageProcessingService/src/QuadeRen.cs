/*
 * Hosts the remoting endpoint for the image processing calls as a Windows service. On start, it
 * drops any earlier channel, runs the base start-up, then opens a TCP channel. It registers the
 * call type in single-call mode after handing that type the service's application object. On stop,
 * it runs the base shutdown and unregisters the channel. The Process override has no body.
 */
using System;
using System. ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Dorneno.DornenoApp;
using Dorneno.ImageProcessingService;
using Dorneno.ServiceBase;

namespace Dorneno.ImageProcessingService
{
	public class QuadeRen : BaseD5Service
	{
		private System.Runtime.Remoting.Channels.Tcp.TcpChannel m_tcpChannel = null;
		private System.ComponentModel.IContainer components = null;

		protected override string LongServiceName { get { return DornenoServiceProperties.LongServiceName; } }
		protected override string ShortServiceName { get { return DornenoServiceProperties.ServiceName; } }
		protected override int WorkInterval { get { return DornenoServiceProperties.WorkInterval; } }

		protected override void Process(App app)
		{
		}
			
		protected override void OnStart(string[] args)
		{
			// Clears a channel left over from an earlier start; on a first start the field is null
			// and nothing is unregistered.
			StopServices();

			base.OnStart (args);

			RegisterChannel();
		}

		protected override void OnStop()
		{
			base.OnStop ();

			StopServices();
		}

		private void StopServices()
		{
			try
			{
			}
			finally
			{
				UnregisterTCPChannel();

				EventLog.WriteEntry("QuadeRen.OnStop", "Channel is unregistered");
			}
		}

		private void RegisterChannel()
		{
			int iPort = 0;
			try
			{
				//UnRegister any existing channels
				UnregisterTCPChannel();

				int iTcpChannel = DornenoApp.Config.ImageProcessingServiceTcpChannel;
				// Zero means no port is configured. For example, a configured 0 listens on 9000,
				// while a configured 9100 listens on 9100.
				if (iTcpChannel == 0)
				{
					iTcpChannel = 9000;
				}
				iPort = iTcpChannel;
				Trace.WriteLine("JOIN Image Processing listening on port "+iTcpChannel.ToString());
				// Create the remoting channel
                m_tcpChannel = new TcpChannel(iTcpChannel);

				// Register the channel
				if (ChannelServices.GetChannel(m_tcpChannel.ChannelName) == null)
				{
                    try
                    {
                        // A RemotingException from registration is ignored, and setup goes on to
                        // register the service type.
                        ChannelServices.RegisterChannel(m_tcpChannel, false);
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }

				}
				
				// register the Remoting object
				ImageProcessingServiceCall.GlobalDornenoApp = DornenoApp;
				// The shared application object is assigned on the line above first, so the
				// earliest incoming call already sees it. Single-call mode then creates a new
				// ImageProcessingServiceCall for every request.
				RemotingConfiguration.RegisterWellKnownServiceType(
					typeof(ImageProcessingServiceCall), "ImageProcessingServiceCall", 
                    WellKnownObjectMode.SingleCall);
				
                EventLog.WriteEntry("ImageProcessingServiceCall","listening on port: "+iPort);

			}
#region Exception handling

			catch(Exception e)
			{
				// Any setup failure tears the channel down again and logs the stack trace.
				UnregisterTCPChannel();
                EventLog.WriteEntry("QuadeRen.RegisterChannel", "Channel is unregistered" + e.StackTrace.ToString());
			}
#endregion

		}

		private void UnregisterTCPChannel()
		{
			// Does nothing until RegisterChannel has created a channel.
			if (m_tcpChannel != null)
			{
				ChannelServices.UnregisterChannel(m_tcpChannel);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}

		#endregion

	}
}
