#!/usr/bin/env python3
"""Stand-in for the catalog API (the gateway that publish and prepare call); not the real service.

Python 3 standard library only, bound to 127.0.0.1. It keeps in memory what `profile-sync publish`
sends (roles, instruction groups and shards, skills, profiles, phase templates, tags) and answers
GET /agent-config/snapshot from it. Every answer is the {succeeded,result,code,message} envelope.
Tokens are given at start: the write PAT may do everything; the read PAT and the session id
(header X-Session-Id) may only read; a missing or unknown token gets 401, a reader's write 403.

    python3 stubs/catalog.py --port 8765 --write-pat W --read-pat R --session-id S
"""
import argparse, json, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit


class ApiError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code = status, code


class Store:
    def __init__(self):
        self.lock = threading.Lock()
        self.next_id = 1
        self.roles, self.groups, self.shards, self.skills, self.profiles = {}, {}, {}, {}, {}
        self.templates, self.tags = {}, {}

    def new_id(self):
        self.next_id += 1
        return self.next_id - 1

    def upsert(self, table, key, body, defaults):
        row = table.get(key)
        if row is None:
            row = dict(defaults)
            table[key] = row
        row.update(body)
        return row

    def group_rows(self):
        return [dict(g, shardCount=sum(1 for s in self.shards.values() if s['groupId'] == g['id']))
                for g in self.groups.values()]

    def snapshot(self):
        return {
            'roles': list(self.roles.values()),
            'instructionGroups': self.group_rows(),
            'instructionShards': list(self.shards.values()),
            'skills': [dict(s, references=[dict(r, skillName=s['name']) for r in s['references']])
                       for s in self.skills.values()],
            'profiles': list(self.profiles.values()),
        }

    def handle(self, method, path, query, body):
        parts = [unquote(p) for p in path.strip('/').split('/')]
        if method == 'GET':
            return self.read(parts)
        if parts[:1] == ['agent-config'] and len(parts) >= 2:
            kind = parts[1]
            if kind == 'roles':
                return self.roles_write(method, parts[2:], body)
            if kind == 'instruction-groups':
                return self.groups_write(method, parts[2:], body)
            if kind == 'instruction-shards':
                return self.shards_write(method, parts[2:], body)
            if kind == 'skills':
                return self.skills_write(method, parts[2:], query, body)
            if kind == 'profiles':
                return self.profiles_write(method, parts[2:], body)
        if method == 'POST' and parts == ['phase-templates']:
            key = (body.get('stack'), body.get('scope'), body.get('workType'))
            return self.upsert(self.templates, key, body, {})
        if method == 'POST' and parts == ['tag-registry']:
            return self.upsert(self.tags, body.get('name'), body, {})
        raise ApiError(404, 'route.not_found', f'{method} /{path} yok')

    def read(self, parts):
        lists = {'roles': lambda: list(self.roles.values()), 'instruction-groups': self.group_rows,
                 'instruction-shards': lambda: list(self.shards.values()), 'skills': lambda: list(self.skills.values()),
                 'profiles': lambda: list(self.profiles.values()), 'snapshot': self.snapshot}
        if len(parts) == 2 and parts[0] == 'agent-config' and parts[1] in lists:
            return lists[parts[1]]()
        raise ApiError(404, 'route.not_found', 'GET /' + '/'.join(parts) + ' yok')

    @staticmethod
    def set_status(row, action):
        if row is None or action not in ('activate', 'archive'):
            raise ApiError(404, 'not_found', 'kayit ya da islem yok')
        row['status'] = 'active' if action == 'activate' else 'archived'
        return row

    def roles_write(self, method, rest, body):
        if method == 'POST' and not rest:
            return self.upsert(self.roles, body['slug'], body, {'status': 'draft'})
        if method == 'POST' and len(rest) == 2:
            return self.set_status(self.roles.get(rest[0]), rest[1])
        raise ApiError(404, 'route.not_found', 'rol islemi yok')

    def groups_write(self, method, rest, body):
        if method == 'POST' and not rest:
            row = next((g for g in self.groups.values() if g['name'] == body['name']), None)
            if row is None:
                row = {'id': self.new_id(), 'description': ''}
                self.groups[row['id']] = row
            row.update(body)
            for shard in self.shards.values():
                if shard['groupId'] == row['id']:
                    shard['groupName'] = row['name']
            return row
        if method == 'DELETE' and len(rest) == 1 and int(rest[0]) in self.groups:
            gid = int(rest[0])
            del self.groups[gid]
            for sid in [s for s, row in self.shards.items() if row['groupId'] == gid]:
                del self.shards[sid]
            return {}
        raise ApiError(404, 'not_found', 'grup yok')

    def shards_write(self, method, rest, body):
        if method == 'POST' and not rest:
            group = self.groups.get(body.get('groupId'))
            if group is None:
                raise ApiError(400, 'shard.group.unknown', f'groupId {body.get("groupId")} yok')
            body = dict(body, groupName=group['name'], audience=body.get('audience') or 'shared')
            row = next((s for s in self.shards.values() if (s['groupId'], s['slug'], s['audience'])
                        == (body['groupId'], body['slug'], body['audience'])), None)
            if row is None:
                row = {'id': self.new_id(), 'sortOrder': 0, 'tier': 'topic-based', 'description': None}
                self.shards[row['id']] = row
            row.update(body)
            return row
        if method == 'DELETE' and len(rest) == 1 and int(rest[0]) in self.shards:
            del self.shards[int(rest[0])]
            return {}
        raise ApiError(404, 'not_found', 'shard yok')

    def skills_write(self, method, rest, query, body):
        if method == 'POST' and not rest:
            key = (body['name'], body.get('audience') or 'shared')
            return self.upsert(self.skills, key, dict(body, audience=key[1]), {'references': []})
        if method == 'DELETE' and len(rest) == 1:
            key = (rest[0], query.get('audience', ['shared'])[0])
            if self.skills.pop(key, None) is not None:
                return {}
        raise ApiError(404, 'not_found', 'skill yok')

    def profiles_write(self, method, rest, body):
        if method == 'POST' and not rest:
            key = tuple(body.get(k) for k in ('role', 'workType', 'scope', 'stack', 'modelTier'))
            row = next((p for p in self.profiles.values()
                        if tuple(p.get(k) for k in ('role', 'workType', 'scope', 'stack', 'modelTier')) == key), None)
            if row is None:
                row = {'id': self.new_id(), 'status': 'draft'}
                self.profiles[row['id']] = row
            row.update(body)
            return row
        if method == 'POST' and len(rest) == 2 and rest[0].isdigit():
            return self.set_status(self.profiles.get(int(rest[0])), rest[1])
        raise ApiError(404, 'route.not_found', 'profil islemi yok')


def make_handler(store, write_pat, read_pat, session_id):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = 'HTTP/1.1'

        def answer(self, status, payload):
            data = json.dumps(payload).encode()
            self.send_response(status)
            self.send_header('Content-Type', 'application/json')
            self.send_header('Content-Length', str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def serve(self):
            url = urlsplit(self.path)
            try:
                auth = self.headers.get('Authorization', '')
                token = auth[7:].strip() if auth.startswith('Bearer ') else None
                session = self.headers.get('X-Session-Id')
                if token == write_pat and write_pat:
                    writer = True
                elif (token and token == read_pat) or (session and session == session_id):
                    writer = False
                else:
                    raise ApiError(401, 'auth.unauthorized', 'token eksik ya da bilinmiyor')
                if self.command != 'GET' and not writer:
                    raise ApiError(403, 'auth.forbidden', 'bu token yazamaz (*:catalog:write gerekir)')
                length = int(self.headers.get('Content-Length') or 0)
                body = json.loads(self.rfile.read(length)) if length else {}
                with store.lock:
                    result = store.handle(self.command, url.path, parse_qs(url.query), body)
                self.answer(200, {'succeeded': True, 'result': result, 'code': None, 'message': None})
            except ApiError as e:
                self.answer(e.status, {'succeeded': False, 'result': None, 'code': e.code, 'message': str(e)})
            except (KeyError, ValueError, TypeError) as e:
                self.answer(400, {'succeeded': False, 'result': None, 'code': 'bad_request', 'message': repr(e)})

        do_GET = do_POST = do_DELETE = serve

    return Handler


def main():
    parser = argparse.ArgumentParser(description='catalog API stand-in')
    parser.add_argument('--port', type=int, default=8765)
    parser.add_argument('--write-pat', required=True)
    parser.add_argument('--read-pat', required=True)
    parser.add_argument('--session-id', required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', args.port),
                                 make_handler(Store(), args.write_pat, args.read_pat, args.session_id))
    print(f'catalog stand-in on http://127.0.0.1:{args.port}', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
