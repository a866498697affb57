/*
 * Enumerations naming the kinds of inlined block and code unit.
 */
using System;

namespace LINQPad.ExecutionModel.SelfContained;

internal enum BlockKind { MyExtensions, Load }
internal enum UnitKind { Type, Member, Shell, TopLevelMember, Statements }
