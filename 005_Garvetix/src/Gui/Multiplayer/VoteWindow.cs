using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Gui.Multiplayer
{
	/// <summary>
	/// Votes among the players of a multiplayer game. Each vote is cast as an input, so every
	/// machine counts the same votes at the same tick and comes to the same result.
	/// </summary>
	internal static class VoteWindow
	{
		/// <summary>
		/// An open vote: who may still vote, and the votes cast so far.
		/// </summary>
		public sealed class Vote
		{
			readonly TaskCompletionSource<VoteResult> _result = new TaskCompletionSource<VoteResult>();
			readonly HashSet<MessengerID> _voters;
			readonly Dictionary<MessengerID, bool> _votes = new Dictionary<MessengerID, bool>();

			public int ID { get; }
			public VoteMode Mode { get; }
			public Task<VoteResult> Result => _result.Task;

			public Vote(int id, VoteMode mode, IEnumerable<MessengerID> voters)
			{
				ID = id;
				Mode = mode;
				_voters = new HashSet<MessengerID>(voters);
			}

			public bool HasVoted(MessengerID playerID) => _votes.ContainsKey(playerID);

			/// <summary>
			/// Counts a player's vote; a second vote of the same player, or one of a player not
			/// in the vote, is ignored.
			/// </summary>
			public void Cast(MessengerID playerID, bool yes)
			{
				if (_result.Task.IsCompleted || !_voters.Contains(playerID) || _votes.ContainsKey(playerID))
				{
					return;
				}
				_votes.Add(playerID, yes);
				Decide();
			}

			/// <summary>
			/// A player who left no longer counts.
			/// </summary>
			public void RemoveVoter(MessengerID playerID)
			{
				if (_voters.Remove(playerID))
				{
					_votes.Remove(playerID);
					Decide();
				}
			}

			void Decide()
			{
				if (_result.Task.IsCompleted)
				{
					return;
				}
				int yes = _votes.Count(v => v.Value);
				int no = _votes.Count - yes;
				switch (Mode)
				{
					case VoteMode.Unanimous:
						if (no > 0)
							_result.SetResult(VoteResult.Failed);
						else if (yes == _voters.Count)
							_result.SetResult(VoteResult.Passed);
						break;
					case VoteMode.Majority:
						if (yes * 2 > _voters.Count)
							_result.SetResult(VoteResult.Passed);
						else if (no * 2 >= _voters.Count)
							_result.SetResult(VoteResult.Failed);
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		/// <summary>
		/// Holds a vote among the players still in the game, asking each with a window titled
		/// <paramref name="title"/>. The player who asked for it, <paramref name="initiatorID"/>,
		/// votes yes at once. Must be called from the execution of an input, on every machine
		/// alike, with an ID from <see cref="BaseMPManager.AllocGlobalVoteID"/>.
		/// </summary>
		public static async Task<VoteResult> ShowVote(GameRoot game, int voteID, VoteMode mode, string title, MessengerID initiatorID)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			var mp = game.NetManager as BaseMPManager
				?? throw new InvalidOperationException("Votes are held only in multiplayer games.");

			var vote = new Vote(voteID, mode, mp.Players.Where(p => !p.HasLeftGame).Select(p => p.PlayerID));
			game.Gui.OngoingVotes.Add(voteID, vote);
			vote.Cast(initiatorID, true);

			WindowBox window = null;
			if (!vote.Result.IsCompleted && !vote.HasVoted(mp.LocalPlayerID))
			{
				window = CreateWindow(game, vote, title);
				game.Gui.RootWidget.AddChild(window);
			}
			try
			{
				return await vote.Result;
			}
			finally
			{
				game.Gui.OngoingVotes.Remove(voteID);
				if (window?.Parent != null)
				{
					// The window was added to the game GUI's root widget above.
					game.Gui.RootWidget.Children.Remove(window);
				}
			}
		}

		static WindowBox CreateWindow(GameRoot game, Vote vote, string title)
		{
			var window = new WindowBox();
			window.TitleText = title;
			window.Size = new Vector2(400, 120);
			window.AnchorRect = new Rect(0.5f, 0.25f, 0.5f, 0.25f);
			window.Location = new Vector2(-200, 0);
			window.AutoClose = false;
			window.CloseButton.SelfActive = false;
			window.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
			window.Children.WidgetPadding = new Vector2(20);

			void CastLocal(bool yes)
			{
				window.Children.Clear();
				window.AddChild(new Label
				{
					TextProvider = Strings.KeyString("Vote/Waiting"),
					TextRenderer = { HAlignment = HAlignment.Center },
				});
				game.NetManager.EnqueueInput(new MPCastVoteInput(vote.ID, yes));
			}

			var yesBtn = new Button(WidgetRules.Instance.OkayButton);
			yesBtn.TextProvider = Strings.KeyString("Vote/Yes");
			yesBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			yesBtn.AutoSize.WidthPadding = 40;
			yesBtn.Clicked += (a, b) => CastLocal(true);
			window.AddChild(yesBtn);

			var noBtn = new Button();
			noBtn.TextProvider = Strings.KeyString("Vote/No");
			noBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			noBtn.AutoSize.WidthPadding = 40;
			noBtn.Clicked += (a, b) => CastLocal(false);
			window.AddChild(noBtn);
			return window;
		}

		/// <summary>
		/// One player's vote; executed at the same tick on every machine.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "CastVote")]
		internal class MPCastVoteInput : MPInput
		{
			[Serialize]
			public int VoteID { get; private set; }

			[Serialize]
			public bool Yes { get; private set; }

			public MPCastVoteInput(int voteID, bool yes)
			{
				VoteID = voteID;
				Yes = yes;
			}

			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				if (game.Gui.OngoingVotes.TryGetValue(VoteID, out var vote))
				{
					vote.Cast(playerID, Yes);
				}
			}
		}
	}
}
