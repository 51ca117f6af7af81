#!/usr/bin/env python3
"""Stand-in for the remote book service (GET /ws/?a=...) and the dictionary service
(GET /api/v2/entries/{lang}/{word}), which can't be reached from here: a small working replacement on
127.0.0.1:8821, seeded from data.json beside it, keeping tokens, licences, codes and bookmarks while it runs.
Translation (tTt) is a plain stand-in: no translator can be had here, so it answers the text as it was given."""
import base64, io, json, os, secrets, threading, zipfile
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data.json'), encoding='utf-8'))
USERS = {u['userkey']: u for u in DATA['usuarios']}
BOOKS = {b['idlibro']: b for b in DATA['libros']}
LIBRARIES = {lib['idcliente']: lib for lib in DATA['bibliotecas']}
BOOK_FIELDS = ('idlibro', 'itemkey', 'titulo', 'subtitulo', 'autor', 'editorial', 'isbn', 'isbnebook', 'edicion', 'anio',
               'descripcion', 'epub', 'textenabled', 'audioenabled', 'idioma', 'citacion', 'p_copia', 'p_impresion')
tokens, licences, codes, bookmarks = {}, {}, {}, []
lock = threading.Lock()


def number(value):
    return int(value) if value else 0


def new_licence(userkey, idlibro, prestamo, perpetuidad, dias, licencia=None):
    book, now = BOOKS[idlibro], datetime.now().replace(microsecond=0)
    lic = {k: book[k] for k in BOOK_FIELDS}
    lic.update(licencia=licencia or 'LIC-' + secrets.token_hex(5).upper(), userkey=userkey, prestamo=prestamo,
               perpetuidad=perpetuidad, f_licencia=now.isoformat(), f_vencimiento=(now + timedelta(days=dias)).isoformat(),
               lastpage=1, descargada=0, equipo='')
    licences[lic['licencia']] = lic
    return lic


for seed in DATA['licencias']:
    new_licence(seed['userkey'], seed['idlibro'], seed['prestamo'], seed['perpetuidad'], seed['dias'], seed['licencia'])


def vigente(lic):
    return datetime.fromisoformat(lic['f_vencimiento']) > datetime.now()


def listed(rows):
    return {'success': True, 'totalrs': len(rows), 'rs': rows}


def container(lic):
    book, out = BOOKS[lic['idlibro']], io.BytesIO()
    if 'archivos' in book:
        inner = io.BytesIO()
        with zipfile.ZipFile(inner, 'w', zipfile.ZIP_DEFLATED) as epub:
            for name, text in book['archivos'].items():
                data = base64.b64decode(text[7:]) if text.startswith('base64,') else text.encode('utf-8')
                epub.writestr(name, data, zipfile.ZIP_STORED if name == 'mimetype' else zipfile.ZIP_DEFLATED)
        content = inner.getvalue()
    else:
        content = book['pdf'].encode('latin-1')
    with zipfile.ZipFile(out, 'w', zipfile.ZIP_DEFLATED) as dcmf:
        dcmf.writestr(lic['licencia'] + '.dcf', content)
        dcmf.writestr(lic['licencia'] + '.dcc', json.dumps(book['citas'], ensure_ascii=False))
        dcmf.writestr(lic['licencia'] + '.dci', json.dumps(lic, ensure_ascii=False))
    return out.getvalue()


def service(q):
    """Answers one action: a dict for JSON, bytes for a file, or an int for an HTTP error."""
    a = q.get('a')
    if a == 'gTU':
        user = USERS.get(q.get('i'))
        if not user or user['pass'] != q.get('p'):
            return {'success': False, 'reason': 'invalid user'}
        token = secrets.token_hex(16)
        tokens[token] = user['userkey']
        return {'success': True, 'token': token}
    if a == 'gLU':
        rows = [{'userkey': u['userkey'], 'nombre': u['nombre']} for u in USERS.values()
                if u['username'] == q.get('username') and u['pass'] == q.get('pass')]
        return listed(rows)
    if a == 'gBL':
        logo = DATA['logos'].get(q.get('l'))
        return base64.b64decode(logo) if logo else 404
    userkey = tokens.get(q.get('t'))
    if userkey is None:
        return 403 if a in ('gBook', 'gBP') else {'success': False, 'reason': 'invalid token'}
    own = licences.get(q.get('l'))
    if own is not None and own['userkey'] != userkey:
        own = None
    if a == 'gUL':
        rows = [lic for lic in licences.values() if lic['userkey'] == userkey
                and all(q.get(f, '') in ('', str(lic[k])) for f, k in (('p', 'prestamo'), ('d', 'perpetuidad'), ('o', 'descargada')))
                and q.get('v', '') in ('', str(int(vigente(lic)))) and q.get('q') in (None, lic['equipo'])]
        return listed(rows)
    if a == 'cLC':
        if number(q.get('b')) not in BOOKS:
            return {'success': False, 'reason': 'no book'}
        code = secrets.token_hex(4).upper()
        codes[code] = {'idlibro': number(q.get('b')), 'prestamo': number(q.get('l')), 'perpetuidad': number(q.get('p')),
                       'dias': number(q.get('n')) or 36500, 'idpromoc': q.get('ic')}
        return {'success': True, 'rs': {'codigo': code}}
    if a == 'vCD':
        code = codes.pop(q.get('c'), None)
        if code is None:
            return {'success': False, 'reason': 'invalid code'}
        return {'success': True, 'rs': new_licence(userkey, code['idlibro'], code['prestamo'], code['perpetuidad'], code['dias'])}
    if a == 'gBU':
        return listed([{'idcliente': lib['idcliente'], 'nombre': lib['nombre'], 'logo': lib['logo']}
                       for lib in LIBRARIES.values() if userkey in lib['miembros']])
    library = LIBRARIES.get(number(q.get('c')))
    member = library is not None and userkey in library['miembros']
    if a == 'gBBPDF':
        if not member:
            return {'success': False, 'reason': 'not a member'}
        search, ep = q.get('o', '').lower(), q.get('ep', '')
        rows = [{k: BOOKS[b][k] for k in BOOK_FIELDS} for b in library['libros']
                if search in (BOOKS[b]['titulo'] + ' ' + BOOKS[b]['autor']).lower() and ep in ('', str(BOOKS[b]['epub']))]
        page, size = max(number(q.get('p')), 1), number(q.get('l')) or len(rows) or 1
        return {'success': True, 'totalrs': len(rows), 'rs': rows[(page - 1) * size:page * size]}
    if a == 'cLB':
        if not member or number(q.get('b')) not in library['libros'] or number(q.get('n')) < 1:
            return {'success': False, 'reason': 'not allowed'}
        return {'success': True, 'rs': new_licence(userkey, number(q.get('b')), 1, 0, number(q.get('n')))}
    if a == 'gBook':
        if own is None or not vigente(own):
            return 403
        own.update(descargada=1, equipo=q.get('e', ''))
        return container(own)
    if a == 'gBP':
        book = next((b for b in BOOKS.values() if b['itemkey'] == q.get('b')), None)
        return base64.b64decode(book['portada']) if book else 404
    if a == 'tTt':
        return {'success': True, 'text': q.get('x', '')}
    if a == 'uUS':
        user = USERS[userkey]
        user['nombre'] = q.get('n') or user['nombre']
        if q.get('x') and q.get('p') == user['pass']:
            user['pass'] = q['x']
        return {'success': True}
    if own is None:
        return {'success': False, 'reason': 'no licence'}
    if a == 'uLMarc':
        date = datetime.strptime(q.get('dt', ''), '%Y/%m/%d %H:%M:%S')
        bookmarks.append({'licencia': own['licencia'], 'page': number(q.get('p')), 'datemarcador': date.isoformat(),
                          'texto': q.get('txt', ''), 'etiqueta': q.get('et', '')})
        return {'success': True}
    if a == 'gLMarc':
        return listed([{k: m[k] for k in ('page', 'datemarcador', 'texto', 'etiqueta')}
                       for m in bookmarks if m['licencia'] == own['licencia']])
    if a == 'dL':
        if own['equipo'] == q.get('e'):
            own.update(descargada=0, equipo='')
        return {'success': True}
    if a == 'gLCit':
        return listed(BOOKS[own['idlibro']]['citas'])
    return {'success': False, 'reason': 'unknown action'}


def dictionary(lang, word):
    definitions = DATA['palabras'].get(lang, {}).get(word.lower())
    if definitions is None:
        return 404
    senses = [{'definitions': [d]} for d in definitions]
    entry = {'language': lang, 'text': word, 'entries': [{'senses': senses}]}
    return {'id': word, 'word': word, 'results': [{'id': word, 'language': lang, 'type': 'headword', 'word': word,
                                                   'lexicalEntries': [entry]}]}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        parts = url.path.split('/')
        with lock:
            if url.path.rstrip('/') == '/ws':
                answer = service(q)
            elif url.path.startswith('/api/v2/entries/') and len(parts) == 6:
                has_keys = self.headers.get('app_id') and self.headers.get('app_key')
                answer = dictionary(unquote(parts[4]), unquote(parts[5])) if has_keys else 403
            else:
                answer = 404
        if isinstance(answer, int):
            return self.send_error(answer)
        body = answer if isinstance(answer, bytes) else json.dumps(answer, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream' if isinstance(answer, bytes) else 'application/json; charset=utf-8')
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


if __name__ == '__main__':
    ThreadingHTTPServer(('127.0.0.1', 8821), Handler).serve_forever()
