/*
 * Labels whether something is a player, an enemy or an item.
 */
using UnityEngine;
namespace ZenreVex;
public enum AttentionKind { Player, Enemy, Item }
